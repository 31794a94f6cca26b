/*
 * Runs Program.Main through ConsoleRun to check the banner, help and argument-error output with
 * their exit codes. It also checks the argument parser directly. Every argument error shown is
 * expected to return exit code 0, not a failure code.
 */
using System;
using Xunit;

namespace Sitecore.Tools.HashStoredIPs.Tests
{
    public class ProgramTests
    {
        private static readonly string NewLine = Environment.NewLine;

        [Fact]
        public void HelpPrintsHeaderThenHelpAndReturnsZero()
        {
            var (exitCode, output) = ConsoleRun.Start("?");

            Assert.Equal(0, exitCode);
            Assert.StartsWith(Messages.SeparatorLine + NewLine + NewLine + Messages.ToolName + NewLine + Messages.CopyrightText + NewLine, output);
            Assert.EndsWith(Messages.SeparatorLine + NewLine + NewLine + Messages.Help + NewLine, output);
        }

        [Theory]
        [InlineData(nameof(Messages.InvalidArguments))]
        [InlineData(nameof(Messages.InvalidArguments), "/unknown")]
        [InlineData(nameof(Messages.InvalidArguments), "x", "/y")]
        [InlineData(nameof(Messages.InvalidArguments), "/status:yes")]
        [InlineData(nameof(Messages.InvalidArguments), "/cs")]
        [InlineData(nameof(Messages.ConnectionStringError), "/status", "/status")]
        [InlineData(nameof(Messages.ConnectionStringError), "/salt:secret", "/status")]
        [InlineData(nameof(Messages.SaltError), "/cs:mongodb://localhost/analytics", "/salt: ")]
        public void ArgumentErrorsPrintTheMessageThenHelpAndReturnZero(string message, params string[] args)
        {
            var (exitCode, output) = ConsoleRun.Start(args);

            Assert.Equal(0, exitCode);
            var error = string.Format(Messages.ErrorTag, Messages.ResourceManager.GetString(message));
            // The formatted error line comes first, then two empty lines, then the help text as
            // the last line of output.
            Assert.EndsWith(error + NewLine + NewLine + NewLine + Messages.Help + NewLine, output);
        }

        [Fact]
        public void ParserTakesBothStartersAndSeparatorsAndKeepsValuesWhole()
        {
            // Names may start with "-" or "/" and take "=" or ":" before the value. The value is
            // split only at the first separator, so "/salt:a:b" gives "a:b".
            var parser = new HashStoredIpArgumentParser(
                new[] { "-cs=mongodb://localhost:27017/analytics", "/salt:a:b", "-status" });

            Assert.False(parser.Invalid);
            Assert.Equal("mongodb://localhost:27017/analytics", parser.ConnectionString);
            Assert.Equal("a:b", parser.Salt);
            Assert.True(parser.ResolveStatus);
            Assert.False(parser.UpdateDatabase);
        }
    }
}
