/*
 * xUnit tests that drive NumiManager end to end over the stub services: each loads XML into
 * StubData, runs Start and RunAll, then Stop, and checks the records the operations client kept
 * and the console log. Run changes one app setting through reflection and restores it afterwards.
 * Saved is shared static state, cleared at the start of every Run, so the counts below depend on
 * that order.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using BMS.DataContracts;
using BMS.Numi;
using BMS.Schedulers.Managers;
using BMS.ServicesWrapper.BMService;
using Stubs;
using Xunit;

public class NumiTests
{
    const string Head = "<Data Domain='D' Message='none'><Entry Domain='D' Calendar='1'>";
    static string Sample = File.ReadAllText("data.xml");
    static List<LevelOfCareData> Saved = BMSFactory.BedManagerOperationsClientWindows.Saved;

    // Runs the manager once over the given data, with one appSetting changed; returns the log.
    static string Run(string xml, string key = "NumiMaxNumberOfSitesPerCall", string value = "5")
    {
        NameValueCollection settings = ConfigurationManager.AppSettings;
        // AppSettings is read-only at runtime; clearing the internal IsReadOnly flag lets the test
        // write a value, or null so the key reads as missing.
        typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(settings, false);
        string old = settings[key];
        settings[key] = value;
        var log = new StringWriter();
        // Sends all console output, the logger's and the operations client's included, into log,
        // which Run returns.
        Console.SetOut(log);
        StubData.Load(xml);
        Saved.Clear();
        try
        {
            NumiManager.Instance.Start();
            SchedulerManager.Instance.RunAll();
        }
        finally
        {
            // Stop and the restore of the setting run even when Start or RunAll throws.
            NumiManager.Instance.Stop();
            settings[key] = old;
        }
        return log.ToString();
    }

    [Fact]
    public void RunSavesEachSampleRecord()
    {
        Run(Sample);
        var saved = Saved.Select(i => string.Format("{0} {1} {2:s} {3}", i.PatientId.extension, i.LevelOfCare, i.AssignmentDate, string.Join(",", i.WardsId.Select(w => w.extension))));
        // The expected order follows entry and record order: both records of the first site carry
        // its two wards, and patient 1002 comes last with the single ward of its site.
        Assert.Equal(new[]
        {
            "1001 2 2026-12-01T07:00:00 612-2A,612-3B",
            "1003 1 2026-12-03T12:15:00 612-2A,612-3B",
            "1002 4 2026-12-02T08:30:00 640-MED",
        }, saved);
    }

    [Fact]
    public void StartRegistersOneCommandPerCalendarOnce()
    {
        // Closes the sample's entry before site 501 and opens a second entry with calendar 2, so
        // two schedulers run; the total saved still stays 3.
        string xml = Sample.Replace("<Site Id=\"501\"", "</Entry><Entry Domain=\"VHA\" Calendar=\"2\"><Site Id=\"501\"");
        Run(xml);
        Assert.Equal(3, Saved.Count);

        NumiManager.Instance.Start();
        // A second Start without a Stop in between must throw.
        Assert.Throws<InvalidOperationException>(() => NumiManager.Instance.Start());
        NumiManager.Instance.Stop();

        // Renaming calendar 2 to 1 gives two entries with equal calendar ids, since II is a record
        // compared by value; Start must then throw ArgumentException.
        StubData.Load(xml.Replace("Calendar=\"2\"", "Calendar=\"1\""));
        Assert.Throws<ArgumentException>(() => NumiManager.Instance.Start());
        NumiManager.Instance.Stop();
    }

    [Fact]
    public void StopAndRefreshCommandsFollowTheConfiguration()
    {
        Run(Sample);
        // Run already stopped the manager, so this RunAll must save nothing and the count stays at
        // the 3 saved by Run.
        SchedulerManager.Instance.RunAll();
        Assert.Equal(3, Saved.Count);

        NumiManager.Instance.Start();
        StubData.Load(Sample.Replace("Calendar=\"1\"", "Calendar=\"2\""));
        // After the calendar id changes to 2, RefreshCommands must replace the old command rather
        // than add to it: one RunAll then saves 3, not 6.
        NumiManager.Instance.RefreshCommands();
        Saved.Clear();
        SchedulerManager.Instance.RunAll();
        NumiManager.Instance.Stop();
        Assert.Equal(3, Saved.Count);
    }

    [Fact]
    public void NoKeyLogsAnErrorAndAsksNothing()
    {
        // With the key read as missing, the manager logs the error and asks for no sites, so no
        // line with sites: appears.
        string log = Run(Sample, "NumiSvcAuthenticationKey", null);
        Assert.Contains("ERROR NumiSvcAuthenticationKey not found", log);
        Assert.DoesNotContain("sites:", log);
        Assert.Empty(Saved);
    }

    [Fact]
    public void SitesAreAskedInBatchesAndEmptyAnswersLogged()
    {
        string xml = Head + "<Site Id='1' Number='A'/><Site Id='2' Number='B'/><Site Id='3' Number='C'/></Entry></Data>";
        // With batches of 2, sites A and B go in one call and C in a second; no records come back,
        // so the data's Message is logged for each call.
        string log = Run(xml, "NumiMaxNumberOfSitesPerCall", "2");
        Assert.Contains("sites: A,B Message: none", log);
        Assert.Contains("sites: C Message: none", log);

        // A value of x that is not a number still yields one call for all three sites, and without
        // a Message attribute the log shows No items returned.
        log = Run(xml.Replace(" Message='none'", ""), "NumiMaxNumberOfSitesPerCall", "x");
        Assert.Contains("sites: A,B,C No items returned.", log);
    }

    [Fact]
    public void RecordsOfOtherSitesOrUnknownPatientsAreNotSaved()
    {
        // The first record is asked for under Site A but carries SiteCode Z and is not saved; the
        // second has an SSN no patient has; only the third reaches patient P, whose SSN is stored
        // with dashes.
        Run(Head + "<Site Id='1' Number='A'><Ward>W</Ward></Site></Entry><Patient Id='P' Ssn='111-22-3333'/>"
            + "<Record Site='A' SiteCode='Z' Ssn='111223333'/><Record SiteCode='A' Ssn='999999999'/><Record SiteCode='A' Ssn='111223333'/></Data>");
        Assert.Equal("P", Saved.Single().PatientId.extension);
    }

    [Fact]
    public void UnknownTimeZoneEndsTheRun()
    {
        // Site A's time zone id is unknown, so the exception is logged and nothing is saved, not
        // even site B's record.
        string log = Run(Head + "<Site Id='1' Number='A' TimeZone='Nowhere'><Ward>W</Ward></Site><Site Id='2' Number='B'><Ward>W</Ward></Site></Entry>"
            + "<Patient Id='P' Ssn='111-22-3333'/><Record SiteCode='A' Ssn='111223333'/><Record SiteCode='B' Ssn='111223333'/></Data>");
        Assert.Contains("TimeZoneNotFoundException", log);
        Assert.Empty(Saved);
    }
}
