using BMS.Numi;
using BMS.Schedulers.Managers;

namespace BMS.Schedulers
{
    public static class Program
    {
        // What the scheduler service does with the NUMI manager: start, run each command once, stop.
        public static void Main()
        {
            NumiManager.Instance.Start();
            SchedulerManager.Instance.RunAll();
            NumiManager.Instance.Stop();
        }
    }
}
