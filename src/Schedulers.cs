/*
 * Keeps one Scheduler per calendar id, each with an ordered list of commands of mixed BaseCommand
 * types. SetCommands replaces every command of one type at once: it strips that type from all
 * schedulers, then adds each given command to its key's scheduler, creating the scheduler if
 * needed. RunAll runs each scheduler in turn, and each runs its commands in list order, passing
 * itself to every command.
 */
using System.Collections.Generic;
using InfoWorld.HL7.ITS;

namespace BMS.Schedulers
{
    public abstract class BaseCommand
    {
        public void Run(Scheduler scheduler)
        {
            DoRun(scheduler);
        }

        protected abstract void DoRun(Scheduler scheduler);
    }

    /// <summary>Runs the commands of one calendar.</summary>
    public class Scheduler
    {
        public List<BaseCommand> Commands = new List<BaseCommand>();

        public void Run()
        {
            foreach (BaseCommand command in Commands)
                command.Run(this);
        }
    }
}

namespace BMS.Schedulers.Managers
{
    public class SchedulerManager
    {
        public static SchedulerManager Instance { get { return instance; } }
        private static SchedulerManager instance = new SchedulerManager();

        /// <summary>
        /// Entries are never removed, so a calendar left out of a later SetCommands keeps an empty
        /// scheduler that RunAll still visits.
        /// </summary>
        private Dictionary<II, Scheduler> schedulers = new Dictionary<II, Scheduler>();

        /// <summary>Puts each command on its calendar's scheduler, in place of the commands of its type.</summary>
        public void SetCommands<T>(Dictionary<II, T> commands) where T : BaseCommand
        {
            RemoveCommands<T>();
            foreach (var pair in commands)
            {
                if (!schedulers.ContainsKey(pair.Key))
                    schedulers.Add(pair.Key, new Scheduler());
                schedulers[pair.Key].Commands.Add(pair.Value);
            }
        }

        public void RemoveCommands<T>() where T : BaseCommand
        {
            foreach (Scheduler scheduler in schedulers.Values)
                scheduler.Commands.RemoveAll(c => c is T);
        }

        public void RunAll()
        {
            foreach (Scheduler scheduler in schedulers.Values)
                scheduler.Run();
        }
    }
}
