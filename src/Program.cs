/*
 * Installs an application from a zip archive embedded as a manifest resource, using a small
 * WinForms dialog. Main either runs a headless package check, which extracts into a given folder
 * and tests that two files exist, or, on 64-bit Windows and holding a single-instance mutex, shows
 * the Setup form. The install button runs InstallFiles on a worker thread. It extracts the payload
 * into a sibling staging folder, carries over extra files from an earlier install, and swaps
 * staging into place, keeping a backup for rollback. Back on the UI thread, shortcuts are created,
 * refreshed or removed through the WScript.Shell COM object, and the desktop runtime is checked;
 * the busy flag blocks closing meanwhile.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class Setup : Form
{
    /// <summary>
    /// Marker is written into every install. Its presence is what lets InstallFiles treat a
    /// non-empty folder as an earlier install instead of refusing it.
    /// </summary>
    const string Marker = ".messagehub-install", AppFile = "MessageHub.exe", ShortcutIcon = "MessageHub-Chat.ico";
    /// <summary>
    /// Names searched when refreshing or removing shortcuts; index 0 is the name given to a newly
    /// created shortcut.
    /// </summary>
    static readonly string[] ShortcutNames = { "메세지허브.lnk", "MessageHub.lnk", "메시지허브.lnk", "메세지 허브.lnk", "메시지 허브.lnk" };
    static readonly Color Accent = Color.FromArgb(25, 98, 183), Ink = Color.FromArgb(24, 48, 74);
    readonly TextBox folder = new() { Dock = DockStyle.Fill };
    readonly CheckBox desktop = new() { Text = "바탕화면에 바로가기 추가", AutoSize = true, Checked = true };
    readonly CheckBox startMenu = new() { Text = "시작 메뉴에 메세지허브 등록", AutoSize = true, Checked = true };
    readonly CheckBox startup = new() { Text = "Windows 로그인 시 자동 실행", AutoSize = true };
    readonly Button browse = new() { Text = "찾아보기", AutoSize = true }, install = new() { Text = "설치", Width = 102 }, cancel = new() { Text = "취소", Width = 102 };
    readonly ProgressBar progress = new() { Width = 485, Height = 12, Visible = false, Style = ProgressBarStyle.Continuous };
    readonly Label status = new() { AutoSize = true, ForeColor = Color.FromArgb(59, 80, 104), MaximumSize = new Size(485, 0) };
    /// <summary>
    /// True for the whole of Install_Click; the FormClosing handler cancels every close attempt
    /// while it is set.
    /// </summary>
    bool busy;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern void SHChangeNotify(int eventId, uint flags, string item, IntPtr unused);

    [STAThread]
    static int Main(string[] args)
    {
        // Package check mode exits with 0 only when both executables exist after extraction.
        // ExtractToFile is called without overwrite, so the folder must not already hold payload
        // files.
        if (args.Length == 2 && args[0] == "--verify-package")
        {
            ExtractPayload(args[1]);
            return File.Exists(Path.Combine(args[1], AppFile)) && File.Exists(Path.Combine(args[1], "Updater", "MessageHubUpdate.exe")) ? 0 : 1;
        }
        if (!Environment.Is64BitOperatingSystem)
        {
            MessageBox.Show("메세지허브는 Windows x64에서 설치할 수 있습니다.", "메세지허브 설치");
            return 1;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // WaitOne(0) tests the named mutex without waiting, so a second setup in the same session
        // reports and exits at once.
        using var mutex = new Mutex(false, @"Local\BellavanSolution.MessageHub.Setup");
        if (!mutex.WaitOne(0)) { MessageBox.Show("메세지허브 설치가 이미 실행 중입니다.", "메세지허브 설치"); return 1; }
        try { Application.Run(new Setup()); } finally { mutex.ReleaseMutex(); }
        return 0;
    }

    Setup()
    {
        Text = "메세지허브 설치"; Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        Font = new Font("Malgun Gothic", 10); ForeColor = Ink; BackColor = Color.White;
        StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        folder.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Bellavan Solution", "MessageHub");

        SuspendLayout();
        var root = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Padding = new Padding(24), MinimumSize = new Size(535, 0) };
        var header = new Panel { Width = 485, Height = 89, BackColor = Color.FromArgb(17, 47, 83), Margin = new Padding(0, 0, 0, 19) };
        header.Controls.Add(new PictureBox { Image = Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(17, 20), Size = new Size(48, 48) });
        header.Controls.Add(new Label { Text = "메세지허브 설치", Font = new Font(Font.FontFamily, 17, FontStyle.Bold), ForeColor = Color.White, BackColor = Color.Transparent, AutoSize = true, Location = new Point(78, 14) });
        header.Controls.Add(new Label { Text = "설치할 폴더와 추가할 바로가기를 선택하세요.", ForeColor = Color.FromArgb(224, 238, 253), BackColor = Color.Transparent, AutoSize = true, Location = new Point(79, 50) });
        root.Controls.Add(header);
        root.Controls.Add(new Label { Text = "설치 폴더", Font = new Font(Font, FontStyle.Bold), AutoSize = true, Margin = new Padding(0, 0, 0, 6) });
        var folders = new TableLayoutPanel { AutoSize = true, MinimumSize = new Size(485, 0), ColumnCount = 2, Margin = new Padding(0, 0, 0, 12) };
        folders.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); folders.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        folders.Controls.Add(folder, 0, 0); folders.Controls.Add(browse, 1, 0); root.Controls.Add(folders);
        root.Controls.Add(new Label { Text = "바로가기", Font = new Font(Font, FontStyle.Bold), AutoSize = true, Margin = new Padding(0, 3, 0, 5) });
        root.Controls.Add(desktop); root.Controls.Add(startMenu); root.Controls.Add(startup);
        progress.Margin = new Padding(0, 15, 0, 4); progress.AccessibleName = "설치 진행률"; root.Controls.Add(progress);
        status.Margin = new Padding(0, 6, 0, 0); root.Controls.Add(status);
        var actions = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right, Margin = new Padding(0, 15, 0, 0) };
        StyleButton(browse, false); StyleButton(cancel, false); StyleButton(install, true); actions.Controls.Add(cancel); actions.Controls.Add(install);
        root.Controls.Add(actions); Controls.Add(root);
        AcceptButton = install; CancelButton = cancel; browse.Click += Browse_Click; install.Click += Install_Click; cancel.Click += (_, _) => Close();
        // Cancelling here covers the title-bar close button and Escape through CancelButton, not
        // just the disabled cancel button.
        FormClosing += (_, args) => args.Cancel = busy; ResumeLayout();
    }

    static void StyleButton(Button button, bool primary)
    {
        button.FlatStyle = FlatStyle.Flat; button.Height = 36; button.UseVisualStyleBackColor = false;
        button.BackColor = primary ? Accent : Color.FromArgb(242, 247, 252); button.ForeColor = primary ? Color.White : Ink;
        button.FlatAppearance.BorderSize = primary ? 0 : 1; button.FlatAppearance.BorderColor = Color.FromArgb(197, 216, 235);
        button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(21, 83, 157) : Color.FromArgb(225, 238, 252); button.Cursor = Cursors.Hand;
    }

    void Browse_Click(object? sender, EventArgs args)
    {
        using var dialog = new FolderBrowserDialog { Description = "메세지허브를 설치할 폴더를 선택하세요.", SelectedPath = folder.Text };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            var selected = dialog.SelectedPath;
            // Appends a subfolder with the fixed name unless the chosen folder already has that
            // name. For example, picking D:\Apps yields D:\Apps plus the subfolder, while picking
            // that subfolder keeps it unchanged.
            folder.Text = Path.GetFileName(selected.TrimEnd(Path.DirectorySeparatorChar)).Equals("MessageHub", StringComparison.OrdinalIgnoreCase)
                ? selected : Path.Combine(selected, "MessageHub");
        }
    }

    async void Install_Click(object? sender, EventArgs args)
    {
        // Control values are read here because the worker started by Task.Run must not touch
        // WinForms controls.
        var target = folder.Text; var desktopShortcut = desktop.Checked; var menuShortcut = startMenu.Checked; var loginShortcut = startup.Checked;
        busy = true; install.Enabled = cancel.Enabled = folder.Enabled = browse.Enabled = desktop.Enabled = startMenu.Enabled = startup.Enabled = false;
        progress.Value = 0; progress.Visible = true; status.Text = "프로그램 파일을 설치하고 있습니다…";
        // Math.Max keeps the bar from moving backwards. Progress is created here so that its reports
        // are posted to the UI thread, not run on the worker's thread-pool threads.
        var fileProgress = new Progress<int>(value => progress.Value = Math.Max(progress.Value, value));
        try
        {
            // ExtractPayload reports 0 to 85 during extraction; the jump to 90 afterwards marks
            // the file stage as done.
            var installed = await Task.Run(() => InstallFiles(target, fileProgress));
            progress.Value = 90; status.Text = "바로가기를 등록하고 있습니다…";
            var startMenuFolder = ShortcutFolder(Environment.SpecialFolder.Programs);
            // An empty Programs path is passed through unchanged, so CreateShortcut throws only if
            // the menu shortcut was actually requested.
            var productMenuFolder = string.IsNullOrEmpty(startMenuFolder) ? startMenuFolder : Path.Combine(startMenuFolder, "Bellavan Solution");
            var desktopFolder = ShortcutFolder(Environment.SpecialFolder.DesktopDirectory);
            // When a box is unchecked, each call removes any shortcut in that folder pointing at
            // this install instead of adding one.
            CreateShortcut(installed, desktopFolder, desktopShortcut);
            CreateShortcut(installed, productMenuFolder, menuShortcut);
            CreateShortcut(installed, ShortcutFolder(Environment.SpecialFolder.Startup), loginShortcut);
            progress.Value = 100;
            var note = RuntimeNote(); status.Text = "설치가 완료되었습니다."; cancel.Text = "닫기";
            MessageBox.Show(this, "메세지허브 설치가 완료되었습니다." + (note.Length == 0 ? "" : "\n\n" + note), "설치 완료", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exception)
        {
            // On failure the exception text is shown and the inputs are re-enabled for a retry. On
            // success, install stays disabled and cancel, re-enabled in finally, closes the form.
            progress.Visible = false; status.Text = exception.Message;
            install.Enabled = folder.Enabled = browse.Enabled = desktop.Enabled = startMenu.Enabled = startup.Enabled = true;
        }
        finally { busy = false; cancel.Enabled = true; }
    }

    /// <summary>
    /// Returns an empty string when Program Files\dotnet\shared\Microsoft.WindowsDesktop.App has
    /// any subfolder starting with "8."; otherwise it returns the note asking for the runtime.
    /// </summary>
    static string RuntimeNote()
    {
        var shared = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "shared", "Microsoft.WindowsDesktop.App");
        return Directory.Exists(shared) && Directory.GetDirectories(shared, "8.*").Length > 0
            ? "" : "실행하려면 Microsoft .NET 8 Desktop Runtime x64를 설치해 주세요.";
    }

    static string InstallFiles(string requested, IProgress<int>? progress)
    {
        // The path must be rooted and must not be a drive root. Neither it nor any ancestor may be
        // a reparse point, and the folder must be missing, empty, or hold the marker.
        if (string.IsNullOrWhiteSpace(requested) || !Path.IsPathRooted(requested)) throw new InvalidOperationException("설치 폴더의 전체 경로를 입력하세요.");
        var destination = Path.GetFullPath(requested).TrimEnd(Path.DirectorySeparatorChar);
        // For "C:\", trimming gives "C:", whose root "C:" has the same length of 2, so it is
        // refused; "C:\Apps" has length 7, which is more than 3.
        if (destination.Length <= Path.GetPathRoot(destination)!.Length) throw new InvalidOperationException("드라이브 바로 아래에 메세지허브 전용 폴더를 선택하세요.");
        var directory = new DirectoryInfo(destination);
        // Walks from the destination up to the root; any existing junction or symbolic link on the
        // way aborts.
        for (var ancestor = directory; ancestor != null; ancestor = ancestor.Parent)
            if (ancestor.Exists && ancestor.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidOperationException("연결된 폴더를 포함하지 않는 설치 경로를 선택하세요.");
        var exists = directory.Exists;
        var existingInstall = exists && File.Exists(Path.Combine(destination, Marker));
        if (exists && !existingInstall && directory.EnumerateFileSystemInfos().Any()) throw new InvalidOperationException("이 폴더에는 다른 파일이 있습니다. 새 폴더를 선택해 주세요.");

        // Staging and backup are siblings of the destination on the same volume, so Directory.Move
        // is a rename. The random id keeps them from clashing with leftovers.
        var id = Guid.NewGuid().ToString("N");
        var staging = Path.Combine(directory.Parent!.FullName, ".messagehub-stage-" + id);
        var backup = Path.Combine(directory.Parent.FullName, ".messagehub-backup-" + id);
        // The parent may not exist yet on a fresh install, and the staging folder is created
        // inside it.
        Directory.CreateDirectory(directory.Parent.FullName);
        // The outer finally removes staging; after a successful swap it no longer exists, so this
        // only cleans up after a failure.
        try
        {
            ExtractPayload(staging, progress);
            if (existingInstall)
            {
                // Runs before the marker is written, so the old marker is copied in and then
                // overwritten.
                PreserveUnpackagedFiles(directory, staging);
            }
            File.WriteAllText(Path.Combine(staging, Marker), "Bellavan Solution MessageHub");
            // The old install moves to backup first. If moving staging in then fails and the
            // destination is gone, the backup is moved back before rethrowing.
            if (exists) Directory.Move(destination, backup);
            try { Directory.Move(staging, destination); }
            catch { if (exists && !Directory.Exists(destination)) Directory.Move(backup, destination); throw; }
            // Best-effort: a locked backup stays behind as a leftover folder, but the install
            // still counts as successful.
            TryRemove(backup);
            return destination;
        }
        finally { TryRemove(staging); }
    }

    /// <summary>
    /// Recursively merges the old install into staging. Directories are recreated and walked, and
    /// files are copied only when staging has none of that name, so packaged files replace old ones
    /// and extra files carry over. Any reparse-point entry aborts the install.
    /// </summary>
    static void PreserveUnpackagedFiles(DirectoryInfo original, string staging)
    {
        foreach (var entry in original.EnumerateFileSystemInfos())
        {
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidOperationException("기존 설치 폴더에 연결된 파일 또는 폴더가 있습니다.");
            var destination = Path.Combine(staging, entry.Name);
            if (entry is DirectoryInfo directory)
            {
                Directory.CreateDirectory(destination);
                PreserveUnpackagedFiles(directory, destination);
            }
            else if (!File.Exists(destination)) File.Copy(entry.FullName, destination);
        }
    }

    /// <summary>
    /// Swallows only IO and access errors, so cleanup never masks the install's own result or
    /// exception.
    /// </summary>
    static void TryRemove(string directory)
    {
        try { if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    static void ExtractPayload(string destination, IProgress<int>? progress = null)
    {
        // The trailing separator makes the prefix check exact. With root C:\a\, an entry "..\b\x"
        // resolves to C:\b\x and is rejected, and a sibling such as C:\ab\ cannot pass either.
        var root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MessageHub.Payload")!;
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        var totalBytes = archive.Entries.Sum(entry => entry.Length);
        long extractedBytes = 0;
        foreach (var entry in archive.Entries)
        {
            var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("설치 파일의 경로를 확인할 수 없습니다.");
            // Zip directory entries end in a slash and so have an empty Name.
            if (entry.Name.Length == 0) Directory.CreateDirectory(target);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target);
            }
            extractedBytes += entry.Length;
            // Scaled to 0–85 by uncompressed bytes; 40 MB of 100 MB gives 85×40/100 = 34.
            // Multiplying as long before dividing avoids truncating to zero early.
            if (progress != null && totalBytes > 0) progress.Report((int)(85L * extractedBytes / totalBytes));
        }
    }

    /// <summary>
    /// DoNotVerify returns the path even when the folder does not exist yet, so CreateShortcut can
    /// create it.
    /// </summary>
    static string ShortcutFolder(Environment.SpecialFolder folder) =>
        Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify);

    /// <summary>
    /// When enabled, it retargets known-named shortcuts that point at the app or an older
    /// executable name, or, if none was updated, creates a new one without overwriting an unrelated
    /// shortcut. When disabled, it deletes only shortcuts whose target is exactly this install's
    /// executable.
    /// </summary>
    static void CreateShortcut(string destination, string directory, bool enabled)
    {
        if (string.IsNullOrEmpty(directory)) { if (enabled) throw new InvalidOperationException("Windows 바로가기 폴더를 찾지 못했습니다."); return; }
        if (!enabled && !Directory.Exists(directory)) return;
        if (enabled) Directory.CreateDirectory(directory);
        var executable = Path.Combine(destination, AppFile);
        // Late-bound COM via dynamic; each COM object created here is released in a finally block.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        try
        {
            var legacyShortcutUpdated = false;
            foreach (var name in ShortcutNames)
            {
                var shortcutPath = Path.Combine(directory, name);
                if (!File.Exists(shortcutPath)) continue;
                dynamic legacy = shell.CreateShortcut(shortcutPath);
                try
                {
                    var targetPath = (string)legacy.TargetPath;
                    var targetName = Path.GetFileName(targetPath);
                    // Matches by file name only, so a shortcut pointing at an install elsewhere is
                    // retargeted to this one.
                    if (enabled && (string.Equals(targetName, AppFile, StringComparison.OrdinalIgnoreCase) || string.Equals(targetName, "EasyHub.exe", StringComparison.OrdinalIgnoreCase)))
                    {
                        SaveShortcut(legacy, destination, executable, shortcutPath);
                        legacyShortcutUpdated = true;
                    }
                    else if (!enabled && string.Equals(targetPath, executable, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(shortcutPath);
                        // Notifies the shell about the deleted shortcut path so Explorer views
                        // refresh.
                        SHChangeNotify(0x00000004, 5, shortcutPath, IntPtr.Zero);
                    }
                }
                finally { Marshal.FinalReleaseComObject(legacy); }
            }

            if (enabled && !legacyShortcutUpdated)
            {
                var shortcutPath = Path.Combine(directory, ShortcutNames[0]);
                // An unrelated shortcut already holding the first name is never overwritten; the
                // whole install reports failure instead.
                if (File.Exists(shortcutPath)) throw new IOException("메세지허브와 같은 이름의 다른 바로가기가 있습니다.");
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                try { SaveShortcut(shortcut, destination, executable, shortcutPath); }
                finally { Marshal.FinalReleaseComObject(shortcut); }
            }
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }

    static void SaveShortcut(dynamic shortcut, string destination, string executable, string path)
    {
        shortcut.TargetPath = executable;
        shortcut.WorkingDirectory = destination;
        // ",0" selects the first icon in the installed .ico file.
        shortcut.IconLocation = Path.Combine(destination, ShortcutIcon) + ",0";
        shortcut.Description = "메세지허브";
        shortcut.Save();
        // Notifies the shell that this shortcut path changed so a cached icon or target is
        // refreshed.
        SHChangeNotify(0x00002000, 5, path, IntPtr.Zero);
    }
}
