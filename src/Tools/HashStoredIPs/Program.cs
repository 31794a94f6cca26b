/*
 * Runs the IP hashing tool from the console. It parses the arguments and prints help for invalid
 * arguments, a help request, or a blank connection string or salt. Otherwise it builds a
 * DataContext and verifies its connection and schema. It then reports database status and hashes
 * stored IPs as the flags ask, prints each result and waits for Enter before returning.
 */
namespace Sitecore.Tools.HashStoredIPs
{
  using System;

  using Sitecore.Tools.HashStoredIPs.DataAccess;

  public class Program
  {
    public static int Main(string[] args)
    {
      OutputHeaderText();

      var argParser = new HashStoredIpArgumentParser(args);

      if (argParser.Invalid)
      {
        Console.WriteLine(Messages.ErrorTag, Messages.InvalidArguments);
        Console.WriteLine();
        Console.WriteLine();

        Console.WriteLine(Messages.Help);

        // Argument and input errors return 0, the same as a help request; only verification or
        // processing failures return -1.
        return 0;
      }

      if (argParser.Help)
      {
        Console.WriteLine(Messages.Help);

        // Stop execution
        return 0;
      }

      if (string.IsNullOrWhiteSpace(argParser.ConnectionString))
      {
        Console.WriteLine(Messages.ErrorTag, Messages.ConnectionStringError);
        Console.WriteLine();
        Console.WriteLine();

        Console.WriteLine(Messages.Help);

        // Stop execution
        return 0;
      }

      if (string.IsNullOrWhiteSpace(argParser.Salt))
      {
        Console.WriteLine(Messages.ErrorTag, Messages.SaltError);
        Console.WriteLine();
        Console.WriteLine();

        Console.WriteLine(Messages.Help);

        // Stop execution
        return 0;
      }

      DataContext context = DataContext.Create(argParser.ConnectionString, argParser.Salt);

      try
      {
        // Verification runs before any status or update, so a missing collection stops the tool
        // before any data changes.
        context.VerifyConnection();

        context.VerifyDatabaseSchema();
      }
      catch (Exception ex)
      {
        // Handling exceptions from the VerifyConnection and the VerifyDatabaseSchema methods.

        // Note: The method "OutputHeaderText" has printed the first separator line ...
        //       ... need a new line to terminate the activity output
        Console.WriteLine();

        Console.WriteLine(Messages.ErrorTag, ex);
        Console.WriteLine();

        // Halt execution ...
        Console.ReadLine();

        return -1;
      }

      var exitCode = 0;

      try
      {
        // When both flags are set, status runs first and reports counts from before the update.
        if (argParser.ResolveStatus)
        {
          var entry = context.ResolveDatabaseStatus();
          Console.WriteLine();
          Console.WriteLine(entry.ToString());
        }

        if (argParser.UpdateDatabase)
        {
          var entry = context.HashIpAddresses();
          Console.WriteLine();
          Console.WriteLine(entry.ToString());
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine();
        Console.WriteLine(Messages.ErrorTag, ex);
        Console.WriteLine();

        exitCode = -1;
      }

      // This path, like the failed-verification path, waits for Enter before exiting, so an
      // unattended run blocks here until input arrives.
      Console.WriteLine(Messages.SeparatorLine);

      // Halt execution ...
      Console.ReadLine();

      return exitCode;
    }

    /// <summary>
    /// Outputs the header.
    /// </summary>
    private static void OutputHeaderText()
    {
      Console.WriteLine(Messages.SeparatorLine);
      Console.WriteLine();

      Console.WriteLine(Messages.ToolName);
      Console.WriteLine(Messages.CopyrightText);
      Console.WriteLine();
      Console.WriteLine(Messages.SeparatorLine);
      Console.WriteLine();
    }
  }
}
