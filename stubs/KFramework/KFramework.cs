// Stand-in for the host application's K framework: the types this module names, with only the
// layouts that it reads (a string's UTF-16 buffer, a string list's items), and what the host does
// to make a K_LStringW and a K_String_List from .NET strings.
using System.Runtime.InteropServices;

// a K_LStringW's base: its UTF-16 buffer, ended by a NUL
public unsafe struct K_LStringBase
{
    public char* buffer;
}

public struct K_LStringW
{
    public K_LStringBase value;
}

// count items in a row, from items
public unsafe struct K_List
{
    public int count;
    public K_LStringW* items;
}

public struct K_String_List
{
    public K_List list;
}

// a K_String_List as its iterator walks it
public struct K_String_ListBase
{
    public K_List list;
}

// the list and the index of its item
public unsafe struct K_String_ListIterator
{
    public K_String_ListBase* list;
    public int index;
}

public struct K_Settings { }
public struct ISystemSettings { }
public struct IVersionManager { }
public struct IErrorHandler { }
public struct K_Resource { }
public struct HWND__ { }
public struct _EXCEPTION_POINTERS { }

public static unsafe class K_Host
{
    public static K_LStringW* MakeLStringW(string t)
    {
        K_LStringW* s = (K_LStringW*)NativeMemory.AllocZeroed((nuint)sizeof(K_LStringW));
        s->value.buffer = (char*)Marshal.StringToHGlobalUni(t);
        return s;
    }

    public static K_String_List* MakeStringList(params string[] t)
    {
        K_String_List* l = (K_String_List*)NativeMemory.AllocZeroed((nuint)sizeof(K_String_List));
        l->list.count = t.Length;
        l->list.items = (K_LStringW*)NativeMemory.AllocZeroed((nuint)(t.Length * sizeof(K_LStringW)));
        for (int i = 0; i < t.Length; i++)
        {
            l->list.items[i].value.buffer = (char*)Marshal.StringToHGlobalUni(t[i]);
        }
        return l;
    }
}
