// Stands in for a workbook in Excel: it loads the add-in as Excel-DNA does, evaluates the formulas
// given on the command line through RtdFunctions, and keeps reading the RTD formulas once a second.
//   Example.exe [--seconds N] FORMULA...     e.g.  Example.exe --seconds 10 'PeltavelSubscribe("IBM","LAST")'
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using ExcelDna.Integration;
using ExcelDna.Integration.Rtd;

public static class Program
{
    public static void Main(string[] args)
    {
        int seconds = 0;
        List<string> formulas = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--seconds")
                seconds = int.Parse(args[++i]);
            else
                formulas.Add(args[i]);
        }

        foreach (Type type in typeof(RtdFunctions).Assembly.GetTypes())
            if (typeof(IExcelAddIn).IsAssignableFrom(type) && !type.IsAbstract)
                ((IExcelAddIn)Activator.CreateInstance(type)).AutoOpen();

        Dictionary<string, string> rtdValues = new Dictionary<string, string>();
        foreach (string formula in formulas)
        {
            int rtdCalls = RtdHost.Calls;
            string value = Evaluate(formula);
            Console.WriteLine(formula + " = " + value);
            if (RtdHost.Calls > rtdCalls)
                rtdValues[formula] = value;
        }

        for (int second = 1; second <= seconds && rtdValues.Count > 0; second++)
        {
            Thread.Sleep(1000);
            foreach (string formula in rtdValues.Keys.ToList())
            {
                string value = Evaluate(formula);
                if (value != rtdValues[formula])
                    Console.WriteLine("[" + second + "s] " + formula + " = " + value);
                rtdValues[formula] = value;
            }
        }

        RtdHost.Shutdown();
    }

    /// <summary>
    /// Calls the RtdFunctions method the formula names, with its arguments ("text" or numbers)
    /// converted to the parameter types, and gives the value as a cell would show it.
    /// </summary>
    private static string Evaluate(string formula)
    {
        Match call = Regex.Match(formula, @"^\s*=?\s*(\w+)\s*\((.*)\)\s*$");
        MethodInfo method = call.Success ? typeof(RtdFunctions).GetMethod(call.Groups[1].Value, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase) : null;
        if (method == null)
            return "#NAME?";
        string[] texts = Regex.Matches(call.Groups[2].Value, "\"((?:[^\"]|\"\")*)\"|[^,\\s][^,]*")
            .Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value.Replace("\"\"", "\"") : m.Value.Trim()).ToArray();
        ParameterInfo[] parameters = method.GetParameters();
        if (texts.Length != parameters.Length)
            return "#VALUE!";
        object value;
        try
        {
            object[] arguments = parameters.Select((p, i) => Convert.ChangeType(texts[i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
            value = method.Invoke(null, arguments);
        }
        catch (TargetInvocationException e)
        {
            value = ExcelIntegration.HandleUnhandledException(e.InnerException);
        }
        catch (FormatException)
        {
            return "#VALUE!";
        }
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
