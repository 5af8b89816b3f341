using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Setup and its members are internal and private, so they are reached by reflection and run unchanged.
public sealed class SetupTests : IDisposable
{
    static readonly Type Setup = Type.GetType("Setup, MessageHubSetup", throwOnError: true)!;
    readonly string root = Path.Combine(Path.GetTempPath(), "messagehub-tests-" + Guid.NewGuid().ToString("N"));

    public SetupTests() => Directory.CreateDirectory(root);
    public void Dispose() => Directory.Delete(root, recursive: true);

    static object? Call(string name, params object?[] args)
    {
        try { return Setup.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException!).Throw(); throw; }
    }

    static string Install(string path) => (string)Call("InstallFiles", path, null)!;

    string[] Disk() => Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories).OrderBy(path => path).ToArray();

    void Refused(string path)
    {
        var before = Disk();
        Assert.Throws<InvalidOperationException>(() => Install(path));
        Assert.Equal(before, Disk());
    }

    static void Link(string link, string target) => Process.Start("ln", $"-s \"{target}\" \"{link}\"")!.WaitForExit();

    [Fact]
    public void PackageCheckUnpacksAppAndUpdater()
    {
        var folder = Path.Combine(root, "package");
        Assert.Equal(0, Call("Main", (object)new[] { "--verify-package", folder }));
        Assert.True(File.Exists(Path.Combine(folder, "MessageHub.exe")));
        Assert.True(File.Exists(Path.Combine(folder, "Updater", "MessageHubUpdate.exe")));
    }

    [Fact]
    public void InstallFillsNewFolder()
    {
        var folder = Path.Combine(root, "Apps", "MessageHub");
        Assert.Equal(folder, Install(folder + Path.DirectorySeparatorChar));
        foreach (var file in new[] { "MessageHub.exe", "MessageHub-Chat.ico", ".messagehub-install", Path.Combine("Updater", "MessageHubUpdate.exe") })
            Assert.True(File.Exists(Path.Combine(folder, file)), file);
    }

    // The install button runs on the window's own thread, as a user starts it. WinForms' cross-thread
    // check turns a progress update from a worker thread into an error; the message box is closed.
    [Fact]
    public void InstallButtonFillsFolderAndUpdatesProgressOnWindowThread()
    {
        var folder = Path.Combine(root, "MessageHub");
        var thread = new Thread(() =>
        {
            Control.CheckForIllegalCrossThreadCalls = true;
            using var form = (Form)Activator.CreateInstance(Setup, nonPublic: true)!;
            T Field<T>(string name) => (T)Setup.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
            Field<TextBox>("folder").Text = folder;
            foreach (var box in new[] { "desktop", "startMenu", "startup" }) Field<CheckBox>(box).Checked = false;
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                foreach (var open in Application.OpenForms.Cast<Form>().Where(open => open != form).ToArray()) open.Close();
                if (!Field<bool>("busy")) { timer.Stop(); form.Close(); }
            };
            form.Shown += (_, _) => { timer.Start(); Field<Button>("install").PerformClick(); };
            Application.Run(form);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        Control.CheckForIllegalCrossThreadCalls = false;
        Assert.True(File.Exists(Path.Combine(folder, ".messagehub-install")));
    }

    [Fact]
    public void UpgradeKeepsUserFilesAndRestoresPackagedOnes()
    {
        var folder = Path.Combine(root, "MessageHub");
        Install(folder);
        var app = Path.Combine(folder, "MessageHub.exe");
        var packaged = File.ReadAllText(app);
        File.WriteAllText(app, "changed");
        Directory.CreateDirectory(Path.Combine(folder, "Data"));
        File.WriteAllText(Path.Combine(folder, "Data", "user.txt"), "mine");

        Install(folder);
        Assert.Equal(packaged, File.ReadAllText(app));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(folder, "Data", "user.txt")));
        Assert.Equal(new[] { folder }, Directory.GetFileSystemEntries(root));
    }

    [Fact]
    public void RefusedFoldersLeaveDiskAsItWas()
    {
        Refused(" ");
        Refused(Path.Combine("relative", "MessageHub"));
        Assert.False(Directory.Exists("relative"));

        var other = Path.Combine(root, "Other");
        Directory.CreateDirectory(other);
        File.WriteAllText(Path.Combine(other, "notes.txt"), "x");
        Refused(other);

        var real = Path.Combine(root, "Real");
        Directory.CreateDirectory(real);
        Link(Path.Combine(root, "Linked"), real);
        Refused(Path.Combine(root, "Linked", "MessageHub"));

        var earlier = Path.Combine(root, "MessageHub");
        Install(earlier);
        Link(Path.Combine(earlier, "shared"), real);
        Refused(earlier);
    }

    [Fact]
    public void ShortcutFolderWithoutShell()
    {
        var folder = Path.Combine(root, "MessageHub");
        Assert.Throws<InvalidOperationException>(() => Call("CreateShortcut", folder, "", true));
        Call("CreateShortcut", folder, "", false);
        var missing = Path.Combine(root, "Desktop");
        Call("CreateShortcut", folder, missing, false);
        Assert.False(Directory.Exists(missing));
    }
}
