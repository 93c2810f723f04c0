/*
 * Registers, removes and previews a per-user Windows Task Scheduler task that relaunches the
 * repair executable with a resume argument when the current user logs on, driving the
 * Schedule.Service COM object through dynamic calls. Arm first calls Disarm, so a task with the
 * same name is replaced only when it holds exactly one action matching the action that Definition
 * builds. IsOurAction and Definition must agree on the executable name and the argument format.
 * Every COM object obtained is released in finally blocks.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RenbeRix {
    internal static class ResumeRegistration {
        /// <summary>
        /// The current user's SID is appended to the name, so each account has its own task name
        /// and Disarm only looks for the caller's task.
        /// </summary>
        internal static string TaskName => "AlriniaEimza-BriveVio-v2-" + System.Security.Principal.WindowsIdentity.GetCurrent().User.Value;
        // Only the file-not-found (0x80070002) and path-not-found (0x80070003)
        // HRESULTs count as a missing task; every other failure is rethrown.
        private static bool Missing(Exception ex) {
            return ex.HResult == -2147024894 || ex.HResult == -2147024893;
        }
        private static dynamic GetTaskOrNull(dynamic folder, string name) {
            // GetTask throws rather than returning null for an absent task, so absence is
            // recognised from the exception's HRESULT.
            try { return folder.GetTask(name); }
            catch (Exception e) { if (Missing(e)) return null; throw; }
        }
        private static void Release(object value) {
            if (value != null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value);
        }
        // A fabricated action must look exactly like the one this operation
        // registers; ownership is never inferred from a task title alone.
        internal static bool IsOurAction(string executable, string arguments) {
            try {
                // Any exception from the path helpers is caught below and treated as not ours, so
                // a malformed path stops Disarm instead of letting it delete the task.
                if (!Package.IsChild(executable, Package.Root) ||
                    !string.Equals(Path.GetFileName(executable), "ALRINIA_EImza_Onarim.exe",
                                   StringComparison.OrdinalIgnoreCase)) return false;
                // The expected argument is rebuilt from the executable's own folder. For an
                // executable at run\ALRINIA_EImza_Onarim.exe, this is "--resume " plus Quote(run),
                // the same string that Definition writes.
                return string.Equals(arguments, "--resume " + Package.Quote(Path.GetDirectoryName(executable)),
                                     StringComparison.OrdinalIgnoreCase);
            } catch { return false; }
        }
        // Normal repair ownership is exact: only our fixed title and our exact
        // executable action may be replaced. A different task or different
        // action at the same title is evidence, so it must halt instead of
        // being silently deleted and recreated.
        internal static void Disarm() {
            dynamic service = null;
            dynamic folder = null;
            dynamic task = null;
            try {
                service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true));
                service.Connect();
                folder = service.GetFolder("\\");
                task = GetTaskOrNull(folder, TaskName);
                if (task != null) {
                    dynamic actions = task.Definition.Actions;
                    // Scheduler action collections are 1-based, so actions[1] is the only action.
                    // Any other count, or a mismatch, throws before anything is changed.
                    if (actions.Count != 1 || !IsOurAction((string)actions[1].Path, (string)actions[1].Arguments))
                        throw new IOException("Otomatik açılma görevinin içeriği beklenenden farklı; görev değiştirilmedi.");
                    folder.DeleteTask(TaskName, 0);
                    // The old reference is released before the lookup is repeated, so the earlier
                    // COM object is not left unreleased when the variable is reassigned.
                    Release(task); task = null;
                    // The second lookup confirms that the deletion took effect; a task still
                    // present under the name is reported as an error.
                    task = GetTaskOrNull(folder, TaskName);
                    if (task != null) throw new IOException("Otomatik açılma görevi kaldırılamadı.");
                }
            } finally { Release(task); Release(folder); Release(service); }
        }
        private static dynamic Definition(dynamic service, string run) {
            // A resume folder outside Package.Root is refused before any task content is built.
            if (!Package.IsChild(run, Package.Root)) throw new IOException("Devam klasörü kapsam dışı.");
            string user = System.Security.Principal.WindowsIdentity.GetCurrent().User.Value;
            dynamic d = service.NewTask(0);
            d.RegistrationInfo.Description = "Yalnızca onarımın istediği yeniden başlatmadan sonra bir kez devam eder.";
            d.Principal.UserId = user;
            // Logon type 3 runs the task with the user's interactive token, so no password is
            // stored. Run level 1 requests the highest privileges.
            d.Principal.LogonType = 3;
            d.Principal.RunLevel = 1;
            d.Settings.DisallowStartIfOnBatteries = false;
            d.Settings.StopIfGoingOnBatteries = false;
            d.Settings.StartWhenAvailable = true;
            // A zero duration removes the execution time limit. MultipleInstances 2 ignores a new
            // start while one instance is still running.
            d.Settings.ExecutionTimeLimit = "PT0S";
            d.Settings.MultipleInstances = 2;
            // Trigger type 9 is a logon trigger. Limiting it to this SID keeps other users' logons
            // from starting the task.
            dynamic t = d.Triggers.Create(9); t.UserId = user; t.Enabled = true;
            // Action type 0 is an executable action. Its path and arguments follow the exact form
            // that IsOurAction accepts.
            dynamic a = d.Actions.Create(0);
            a.Path = Path.Combine(run, "ALRINIA_EImza_Onarim.exe");
            a.Arguments = "--resume " + Package.Quote(run);
            a.WorkingDirectory = run;
            return d;
        }
        internal static void Arm(string run) {
            Package.Validate(run);
            if (!Package.HasCurrentExecutable(run)) throw new IOException("Devam uygulamasının sürümü doğrulanamadı.");
            // Disarm runs first, so a foreign task at this name throws here and is never
            // overwritten by the registration below.
            Disarm();
            dynamic service = null;
            dynamic folder = null;
            dynamic definition = null;
            dynamic task = null;
            try {
                service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true));
                service.Connect();
                folder = service.GetFolder("\\");
                definition = Definition(service, run);
                // Flag 6 creates or updates the task. Logon type 3 matches the principal set in
                // Definition, so no password is passed.
                task = folder.RegisterTaskDefinition(TaskName, definition, 6, System.Security.Principal.WindowsIdentity.GetCurrent().User.Value, null, 3, null);
            } finally { Release(task); Release(definition); Release(folder); Release(service); }
        }
        // Exercise the real scheduler object model without registering anything.
        internal static string PreviewTaskXml(string run) {
            dynamic service = null;
            dynamic definition = null;
            try {
                service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true));
                service.Connect();
                // The definition is built through the live scheduler, so its XML reflects the real
                // object model, but it is never registered and no folder is opened.
                definition = Definition(service, run);
                return (string)definition.XmlText;
            } finally { Release(definition); Release(service); }
        }
        internal static string TestMissingTaskReadOnly() {
            // The file- and directory-not-found exception types carry the two HRESULTs that
            // Missing accepts. Other scheduler and access HRESULTs must not be treated as absence.
            if (!Missing(new FileNotFoundException()) || !Missing(new DirectoryNotFoundException()) ||
                !Missing(new COMException("fixture", -2147024894)))
                throw new Exception("Mapped missing-task exception rejected");
            foreach (int hr in new[] { -2147024891, -2147216625, -2147216619 })
                if (Missing(new COMException("fixture", hr))) throw new Exception("Real scheduler error hidden as absent task");
            dynamic service = null, folder = null, task = null;
            try {
                service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true));
                service.Connect();
                folder = service.GetFolder("\\");
                // A fresh GUID makes the probed name one that should not exist, so the lookup must
                // return null.
                string name = "Alrinia-ReadOnly-NotRegistered-" + Guid.NewGuid().ToString("N");
                task = GetTaskOrNull(folder, name);
                if (task != null) throw new Exception("Unexpected probe task exists");
                task = GetTaskOrNull(folder, name);
                if (task != null) throw new Exception("Repeated absent-task verification failed");
                return "Real Windows Task Scheduler: missing task and repeated absence verification passed with production lookup. FileNotFoundException accepted; access/account/service failures remain errors. No task created or deleted.";
            } finally { Release(task); Release(folder); Release(service); }
        }
    }
}
