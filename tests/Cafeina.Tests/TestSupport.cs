using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

// One collection, run on xunit's one worker thread (xunit.runner.json: aggressive, one thread). Mono's
// WindowsFormsSynchronizationContext posts every await continuation to the thread that made the first
// control; on any other thread they would wait for a message loop that nobody pumps.
[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly)]

namespace Cafeina.Tests;

/// <summary>Clean data folders, the form as the program builds it, and the stand-ins.</summary>
internal static class TestSupport
{
    public static string RepoRoot { get; } = FindRepoRoot();

    /// <summary>Points LocalApplicationData (XDG_DATA_HOME under Mono) at a new empty folder.</summary>
    public static string CleanData()
    {
        string folder = Path.Combine(Path.GetTempPath(), "cafeina-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        return Path.Combine(folder, "Cafeina");
    }

    /// <summary>The form on clean data (or on the data already pointed at), shown.</summary>
    public static MainForm NewForm(bool clean = true)
    {
        if (clean)
        {
            CleanData();
        }
        var form = new MainForm();
        form.Show();
        Application.DoEvents();
        return form;
    }

    /// <summary>Loads stubs/seed-profile.sql into the profile database the program created.</summary>
    public static void Seed()
    {
        using (var store = new InputProfile.ProfileStore(InputProfile.ProfileStore.DefaultPath()))
        {
            store.Initialize();
        }
        Run("sqlite3", $"\"{InputProfile.ProfileStore.DefaultPath()}\" \".read '{Path.Combine(RepoRoot, "stubs", "seed-profile.sql")}'\"");
    }

    public static string Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output);
        return output;
    }

    public static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

    public static void SetField(object target, string name, object? value) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(target, value);

    public static object? Call(object target, string name, params object?[] args)
    {
        var result = target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, args);
        if (result is Task task)
        {
            Await(task);
        }
        return result;
    }

    /// <summary>Waits for a task started on the UI thread while the message loop keeps running.</summary>
    public static void Await(Task task)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!task.IsCompleted && DateTime.UtcNow < until)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        Assert.True(task.IsCompleted, "task did not finish");
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Answers the next modal window that opens (a message box, a dialog) from inside its own
    /// message loop: the action gets the window and closes it.
    /// </summary>
    public static void AnswerNextDialog(Action<Form> answer)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        var before = Application.OpenForms.Cast<Form>().ToList();
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !before.Contains(f) && f.Visible && f.Modal);
            if (dialog is null)
            {
                return;
            }
            timer.Stop();
            timer.Dispose();
            answer(dialog);
        };
        timer.Start();
    }

    /// <summary>Clicks the button whose text is given on a dialog.</summary>
    public static void Click(Form dialog, string text)
    {
        var button = All(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == text);
        button.PerformClick();
    }

    public static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs")))
        {
            dir = dir.Parent;
        }
        return dir?.FullName ?? throw new InvalidOperationException("repository root not found");
    }
}

/// <summary>The research server stand-in, started on a free loopback port with one access key.</summary>
internal sealed class ResearchServer : IDisposable
{
    public const string Key = "k123456789k123456789k123456789k123456789";
    private readonly Process _process;

    public ResearchServer(string? dataFolder = null)
    {
        DataFolder = dataFolder ?? Path.Combine(Path.GetTempPath(), "cafeina-server-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataFolder);
        int port = TestSupport.FreePort();
        Url = $"http://127.0.0.1:{port}";
        string dll = Path.Combine(TestSupport.RepoRoot, "stubs", "research-server", "bin", "Release", "net10.0", "ResearchServer.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {port} --data \"{DataFolder}\" --key {Key}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        string? line = _process.StandardOutput.ReadLine();
        Assert.StartsWith("listening", line ?? "");
    }

    public string Url { get; }

    public string DataFolder { get; }

    public void Dispose()
    {
        try
        {
            _process.Kill();
            _process.WaitForExit();
        }
        catch (InvalidOperationException)
        {
        }
        _process.Dispose();
    }
}
