/*
 * Checks the LogVerbose extensions of ILog against a fresh log4net repository with a
 * MemoryAppender. Messages are expected to be kept only while the root level lets Verbose through,
 * and each one is recorded at Verbose.
 */
using System;
using App;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Xunit;

public class LogExtensionsTests
{
    [Fact]
    public void LogsAtVerboseOnlyWhenVerboseIsOn()
    {
        // A GUID name keeps this repository and its appender apart from every other test.
        var repository = (Hierarchy)LogManager.CreateRepository(Guid.NewGuid().ToString());
        var appender = new MemoryAppender();
        BasicConfigurator.Configure(repository, appender);
        ILog log = LogManager.GetLogger(repository.Name, "test");

        repository.Root.Level = Level.Verbose;
        log.LogVerbose("plain");
        log.LogVerboseFormat("formatted {0}", 1);
        // At Verbose, a placeholder without an argument throws. At Info the same call below does
        // not, so formatting is expected only when Verbose is enabled.
        Assert.Throws<FormatException>(() => log.LogVerboseFormat("missing {0}"));

        repository.Root.Level = Level.Info;
        log.LogVerbose("off");
        log.LogVerboseFormat("missing {0}");

        Assert.Equal(new[] { "plain", "formatted 1" }, Array.ConvertAll(appender.GetEvents(), e => e.RenderedMessage));
        Assert.All(appender.GetEvents(), e => Assert.Equal(Level.Verbose, e.Level));
    }
}
