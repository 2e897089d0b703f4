/*
 * Checks that Args turns a parsed command line back into arguments that parse to the same values,
 * that EscapeArguments quotes arguments and that an unknown option is refused. The assembly-wide
 * CollectionBehavior runs every test class in turn, because the job tests change process-wide
 * state such as environment variables, the registry, Console.Out and the current language.
 */
using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenleNix.Tests
{
    public class ArgsTests
    {
        [Fact]
        public void ParsingToCommandLineArgsGivesTheSameArgsBack()
        {
            // The options mix switches with values, one value holding a space, so the round trip
            // has to keep quoting and value pairing.
            var args = Args.Parse(new[]
            {
                "--install", "--whole-machine", "--no-start-menu", "--desktop", "--channel", "Beta",
                "--language", "fr", "--log-path", "/tmp/my logs/run.log", "--restarts", "2", "--launch",
            });

            var again = Args.Parse(args.ToCommandLineArgs());

            Assert.Equal(args.ToCommandLineArgs(), again.ToCommandLineArgs());
            Assert.Equal("install", again.GetActionKey());
            Assert.True(again.WholeMachine);
            // --no-start-menu sets GivenStartMenu but clears StartMenu, so whether an option was
            // given is kept apart from its value.
            Assert.True(again.GivenStartMenu);
            Assert.False(again.StartMenu);
            Assert.True(again.GivenDesktop);
            Assert.True(again.Desktop);
            Assert.True(again.SetChannel);
            Assert.Equal("Beta", again.ChannelName);
            Assert.Equal("fr", again.Language);
            Assert.Equal("/tmp/my logs/run.log", again.LogPath);
            Assert.Equal(2, again.Restarts);
            Assert.True(again.LaunchWhenDone);
        }

        [Fact]
        public void EscapeArgumentsGivesTheCommandLineThatWindowsSplitsBack()
        {
            // A value with a space is quoted and its trailing backslash doubled, giving "C:\My
            // Logs\\". Inner quotes become \". C:\dir\ has no space and stays bare. An empty
            // argument becomes "".
            var commandLine = Args.EscapeArguments(new[] { "--log-path", @"C:\My Logs\", "say \"hi\"", @"C:\dir\", "" });

            Assert.Equal(@"--log-path ""C:\My Logs\\"" ""say \""hi\"""" C:\dir\ """"", commandLine);
        }

        [Fact]
        public void AnUnknownArgumentIsRefused()
        {
            // The message names the option it refused.
            var error = Assert.Throws<ArgumentException>(() => Args.Parse(new[] { "--install", "--everything" }));
            Assert.Contains("--everything", error.Message);
        }
    }
}
