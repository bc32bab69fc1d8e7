/*
 * Sets up the process: it hooks logging of unhandled exceptions and a fallback assembly loader,
 * sets the current directory to the executable's folder, and then either runs the service from a
 * console or hands it to the service control manager. The exception handler logs through a logger
 * that is created on first use under a lock.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using NLog;

namespace Dravodor.VarastoStore.WinService
{
	static class Program
	{
		private static readonly object lockLogger = new object();
		private static Logger _logger;

		/// <summary>
		/// Creates the logger on first use under lockLogger and returns that same instance to every
		/// later caller, including callers on other threads.
		/// </summary>
		private static Logger Logger
		{
			get
			{
				lock (lockLogger)
				{
					if (_logger == null)
					{
						_logger = LogManager.GetCurrentClassLogger();
					}

					return _logger;
				}
			}
		}

		/// <summary>
		///  Main entry point for the process
		/// </summary>
		static void Main(params string[] args)
		{
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
			AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

			var service = new VarastoService();

			// Relative paths then resolve against the executable's folder rather than the
			// directory the process was started from; if the folder is null, "." is used.
			Directory.SetCurrentDirectory(Path.GetDirectoryName(typeof(Program).Assembly.Location) ?? ".");

			if (Environment.UserInteractive)
			{
				service.TestStartupAndStop(args);
			}
			else
			{
				ServiceBase.Run(new ServiceBase[] { service });
			}
		}

		private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			string[] libnames = { "Castle.Core", "System.Buffers" };

			// Handles only requests whose full name starts with one of the listed prefixes; for
			// example, "Castle.Core, Version=..." matches "Castle.Core". Returning null lets
			// normal resolution failure go on.
			var libname = libnames.FirstOrDefault(a => args.Name.StartsWith(a));

			if (libname == null)
			{
				return null;
			}

			// Searches the executable's folder and all its subfolders, and loads the first file
			// with that name whatever its version.
			var assemblyPath = Directory.EnumerateFiles(
				Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)),
				libname + ".dll",
				SearchOption.AllDirectories).FirstOrDefault();

			if (string.IsNullOrWhiteSpace(assemblyPath))
			{
				return null;
			}

			return Assembly.LoadFrom(assemblyPath);
		}

		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// A terminating exception is logged as Fatal and any other as Error.
			LogLevel logLevel = e.IsTerminating ? LogLevel.Fatal : LogLevel.Error;
			string message = e.IsTerminating ? "The application is going down because of this exception!" : "Application continous running";

			if (e.ExceptionObject is Exception)
			{
				Logger.Log(logLevel, e.ExceptionObject as Exception, $"Unhandled exception.{message}");
			}
			else
			{
				Logger.Log(logLevel, $"Unhandled exception: {message} : {e.ExceptionObject}");
			}
		}
	}
}
