/*
 * Reads command-line arguments into a single AnalyticsOptions instance and hands it to Driver.Run
 * once parsing succeeds and the required values are present. Help is printed when it is requested
 * and also when no arguments are given, and that path returns 0. Unknown arguments or a missing
 * required option print a message and return 1 without running anything.
 */
using System;
using System.Linq;
using System.Reflection;
using Analytics;
using Unity.Api.Attributes;
using Unity.Options;

class Program
{
    private static int Main(string[] args)
    {
        var options = new AnalyticsOptions();
        var optionSet = new object[] { options };
        // An empty argument list shows help and returns 0, so a bare invocation is not counted as
        // a failure.
        if (OptionsParser.HelpRequested(args) || args.Length == 0)
        {
            OptionsParser.DisplayHelp<HelpDetailsAttribute, HideFromHelpAttribute>(optionSet, (attr) => attr.Summary, (attr) => attr.CustomValueDescription);
            return 0;
        }

        // PrepareInstances fills the objects in optionSet from args, matching by
        // OptionAliasAttribute names; whatever it yields back is treated as unknown input and
        // stops the run.
        var unknownArguments =  OptionsParser.PrepareInstances<OptionAliasAttribute>(args, optionSet, (attr) => attr.Name)
            .ToList();

        if (unknownArguments.Count > 0)
        {
            Console.WriteLine("Unknown arguments : ");
            foreach (var unknownArgument in unknownArguments)
            {
                Console.WriteLine("\t {0}", unknownArgument);
            }
            return 1;
        }

        // The three required options are checked in a fixed order, and only the first missing one
        // is reported before returning.
        if (string.IsNullOrEmpty(options.ProjectDirectory))
        {
            Console.WriteLine($"Missing required option : {OptionsFormatter.NameFor<AnalyticsOptions>(nameof(AnalyticsOptions.ProjectDirectory))}");
            return 1;
        }

        if (string.IsNullOrEmpty(options.OutputPath))
        {
            Console.WriteLine($"Missing required option : {OptionsFormatter.NameFor<AnalyticsOptions>(nameof(AnalyticsOptions.OutputPath))}");
            return 1;
        }

        if (string.IsNullOrEmpty(options.BuildEventId))
        {
            Console.WriteLine($"Missing required option : {OptionsFormatter.NameFor<AnalyticsOptions>(nameof(AnalyticsOptions.BuildEventId))}");
            return 1;
        }

        Driver.Run(options);
        return 0;
    }
}
