// Stand-in for the Windows Task Scheduler: the Microsoft.Win32.TaskScheduler types and members that
// the services use. A registered task is kept as a text file, named as the task, in TasksFolder
// (/usr/share/TaskScheduler here); nothing is run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskRunLevel
    {
        LUA,
        Highest
    }

    public class TaskService : IDisposable
    {
        public static readonly string TasksFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TaskScheduler");

        public TaskFolder RootFolder { get; } = new TaskFolder();

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }

        /// <summary>
        /// Empty in this stub, while the library's TaskService releases its connection to the Task
        /// Scheduler on Dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class TaskFolder
    {
        public void DeleteTask(string name, bool exceptionOnNotExists = true)
        {
            string file = Path.Combine(TaskService.TasksFolder, name);
            if (!File.Exists(file) && exceptionOnNotExists)
            {
                throw new FileNotFoundException("No task named " + name, file);
            }
            File.Delete(file);
        }

        /// <summary>
        /// Returns nothing and only writes a text file in this stub, while the library registers
        /// the task with the Task Scheduler and returns the registered Task.
        /// </summary>
        public void RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            Directory.CreateDirectory(TaskService.TasksFolder);
            File.WriteAllLines(Path.Combine(TaskService.TasksFolder, path), new[]
            {
                "Name: " + path,
                "Description: " + definition.RegistrationInfo.Description,
                "Triggers: " + string.Join(", ", definition.Triggers.Select(trigger => trigger.StartBoundary.ToString("o"))),
                "RunLevel: " + definition.Principal.RunLevel,
                "DisallowStartIfOnBatteries: " + definition.Settings.DisallowStartIfOnBatteries
            }.Concat(definition.Actions.Select(action => "Command: " + action.Path + " " + action.Arguments)));
        }
    }

    public class TaskDefinition
    {
        public RegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();
        public List<TimeTrigger> Triggers { get; } = new List<TimeTrigger>();
        public List<ExecAction> Actions { get; } = new List<ExecAction>();
        public TaskSettings Settings { get; } = new TaskSettings();
        public TaskPrincipal Principal { get; } = new TaskPrincipal();
    }

    public class RegistrationInfo
    {
        public string Description { get; set; }
    }

    public class TaskSettings
    {
        public bool DisallowStartIfOnBatteries { get; set; } = true;
    }

    public class TaskPrincipal
    {
        public TaskRunLevel RunLevel { get; set; }
    }

    public class TimeTrigger
    {
        public TimeTrigger(DateTime startBoundary)
        {
            StartBoundary = startBoundary;
        }

        public DateTime StartBoundary { get; set; }
    }

    public class ExecAction
    {
        public ExecAction(string path, string arguments)
        {
            Path = path;
            Arguments = arguments;
        }

        public string Path { get; set; }
        public string Arguments { get; set; }
    }
}
