// The host's part, from the command line: it gets the controller with KGetSqlBulkImExport() and hands
// it as t to the job that its command names.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;

internal static unsafe class Program
{
    private static int Main(string[] args)
    {
        // The controller is made once here and handed as t to every Module1 call below.
        var t = (K_SqlBulkImExportCtrl*)Module1.KGetSqlBulkImExport();
        switch (args.FirstOrDefault())
        {
            // select needs KIND and TABLE. Every argument after those is read by Options as
            // name/value pairs.
            case "select" when args.Length >= 3:
                return Select(t, args[1], args[2], Options(args.Skip(3)));
            case "tables" when args.Length >= 2:
                // --owner may stand anywhere after the command and is left out of the pattern
                // list. Each other argument is escaped, so a pattern such as "a.b" matches the
                // literal text a.b rather than acting as regex syntax.
                bool owner = args.Contains("--owner");
                Regex[] patterns = args.Skip(2).Where(a => a != "--owner").Select(a => new Regex(Regex.Escape(a))).ToArray();
                foreach (string name in Module1.GetTableNames(t, args[1], patterns, owner))
                {
                    Console.WriteLine(name);
                }
                return 0;
            case "import" when args.Length == 3:
                // This command takes exactly a folder and a connection string, both turned into
                // K_LStringW values. A false result is reported as the server not opening, with
                // exit code 1.
                if (!Module1.ImportBtrFiles(t, K_Host.MakeLStringW(args[1]), K_Host.MakeLStringW(args[2])))
                {
                    Console.Error.WriteLine("the server can't be opened: nothing imported");
                    return 1;
                }
                return 0;
            default:
                Console.WriteLine("SqlBulkImExport loaded, initialized: " + (Module1.Initialized != 0));
                Console.Error.WriteLine("usage: select KIND TABLE [--hersteller ID,…] [--profilgruppen ID,…] [--beschichter ID,…] [--intervall ID]");
                Console.Error.WriteLine("         KIND: filtered, intervall, unfiltered, transtexte, diffentry, materialpreise");
                Console.Error.WriteLine("       tables \"CONNECTION STRING\" [--owner] PATTERN…");
                Console.Error.WriteLine("       import FOLDER \"CONNECTION STRING\"");
                // With no arguments this is only a load check and exits 0. An unknown command or a
                // wrong argument count exits 2.
                return args.Length == 0 ? 0 : 2;
        }
    }

    /// <summary>
    /// Pairs the arguments in order as name, then value: --hersteller 1,2 --intervall 5 gives
    /// {--hersteller: 1,2, --intervall: 5}. A repeated name keeps its last value, and a trailing
    /// name without a value is dropped. Names are not checked, so an unknown option is kept here
    /// and never looked up by Select.
    /// </summary>
    private static Dictionary<string, string> Options(IEnumerable<string> args)
    {
        var options = new Dictionary<string, string>();
        string name = null;
        foreach (string a in args)
        {
            if (name == null)
            {
                name = a;
            }
            else
            {
                options[name] = a;
                name = null;
            }
        }
        return options;
    }

    private static int Select(K_SqlBulkImExportCtrl* t, string kind, string table, Dictionary<string, string> options)
    {
        // Turns a comma list into a K_String_List: "3,7" gives the items 3 and 7, and an absent
        // option gives an empty list. Items are not trimmed, so "3, 7" keeps the space before 7.
        K_String_List* List(string name) => K_Host.MakeStringList(options.TryGetValue(name, out string ids) ? ids.Split(',') : new string[0]);
        // intervall stays null when --intervall is not given and is passed on as it is.
        options.TryGetValue("--intervall", out string intervall);
        const string command = "SELECT * FROM [";
        var readCommand = new SqlCommand();
        switch (kind)
        {
            case "filtered":
                Module1.BuildFilteredSelect(t, command, readCommand, table, List("--hersteller"), List("--profilgruppen"), List("--beschichter"));
                break;
            case "intervall":
                Module1.BuildIntervallSelect(t, command, readCommand, table, List("--hersteller"), List("--profilgruppen"), intervall);
                break;
            case "unfiltered":
                Module1.BuildIntervallSelectUnfiltered(t, command, readCommand, table, intervall);
                break;
            case "transtexte":
                Module1.BuildTransTexteSelect(t, command, readCommand, table, List("--hersteller"));
                break;
            case "diffentry":
                Module1.BuildDiffEntrySelect(t, command, readCommand, table, List("--hersteller"));
                break;
            case "materialpreise":
                Module1.BuildMaterialpreiseSelect(t, command, readCommand, table, List("--hersteller"));
                break;
            default:
                Console.Error.WriteLine("unknown KIND: " + kind);
                return 2;
        }
        // The command is only built, never executed, since it has no connection. Its text and each
        // parameter's name and value are printed.
        Console.WriteLine(readCommand.CommandText);
        foreach (SqlParameter parameter in readCommand.Parameters)
        {
            Console.WriteLine(parameter.ParameterName + " = " + parameter.Value);
        }
        return 0;
    }
}
