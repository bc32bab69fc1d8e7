using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Threading.Tasks;

using CommandLine;
using NLog;
using ILogger = NLog.ILogger;
using LogLevel = NLog.LogLevel;

namespace Dravodor.AutoUpdater.WinService;

internal static class Program {
    public static ArgOptions? Options;

    private static async Task Main(string[] args) {
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

        // Options stays null when parsing fails; startup still continues after the errors are
        // logged.
        Parser.Default.ParseArguments<ArgOptions>(args)
            .WithParsed(o => { Options = o; })
            .WithNotParsed(errors => { LogParsingErrors(errors); });

        // Services start in the system directory, so relative paths are resolved against the
        // executable's folder instead; falls back to "." when no directory can be taken. The
        // assembly's own path is used: under mono-service the first command-line argument is the
        // host, not this executable.
        Directory.SetCurrentDirectory(Path.GetDirectoryName(typeof(Program).Assembly.Location) ?? ".");

        var service = new AutoUpdaterService();

        // Pins outgoing HTTPS to TLS 1.2 before any update traffic starts.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        ServicePointManager.Expect100Continue = false;

        // A user launch runs one test start and stop instead of registering with the service
        // control manager.
        if (Environment.UserInteractive) {
            await service.TestStartupAndStop(null!);
        }
        else ServiceBase.Run(service);
    }


    private static void LogParsingErrors(IEnumerable<Error> errors) {
        var Log = LogManager.GetCurrentClassLogger();
        Log.Warn("Error parsing arguments");
        foreach (var err in errors) Log.Warn($"{err.Tag}");
    }


    private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
        ILogger Log = LogManager.GetCurrentClassLogger();
        // Terminating exceptions log as Fatal, others as Error.
        LogLevel level = e.IsTerminating ? LogLevel.Fatal : LogLevel.Error;
        var status = e.IsTerminating ? "The application is going down because of this exception!" : "Application continous running";
        if (e.ExceptionObject is Exception ex) Log.Log(level, ex, $"Unhandled exception.{status}");
        else Log.Log(level, $"Unhandled exception: {status} : {e.ExceptionObject}");
    }
}
