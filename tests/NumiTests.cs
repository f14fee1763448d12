using System.IO;
using System.Linq;
using BMS.Numi;
using BMS.Schedulers.Managers;
using BMS.ServicesWrapper.BMService;
using Stubs;
using Xunit;

public class NumiTests
{
    [Fact]
    public void RunSavesEachSampleRecord()
    {
        StubData.Load(File.ReadAllText("data.xml"));
        BMSFactory.BedManagerOperationsClientWindows.Saved.Clear();
        NumiManager.Instance.Start();
        SchedulerManager.Instance.RunAll();
        NumiManager.Instance.Stop();

        var saved = BMSFactory.BedManagerOperationsClientWindows.Saved
            .Select(i => string.Format("{0} {1} {2:s} {3}", i.PatientId.extension, i.LevelOfCare, i.AssignmentDate, string.Join(",", i.WardsId.Select(w => w.extension))));
        Assert.Equal(new[]
        {
            "1001 2 2026-12-01T07:00:00 612-2A,612-3B",
            "1003 1 2026-12-03T12:15:00 612-2A,612-3B",
            "1002 4 2026-12-02T08:30:00 640-MED",
        }, saved);
    }
}
