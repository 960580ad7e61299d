/*
 * Helpers that let the xunit tests open the form, reach its non-public methods and fields by
 * reflection, pump its message loop while waiting, and place or delete files in the test output
 * folder, which the form uses as its own folder. Call and Get look members up on SoltaRioForm with
 * public, non-public, static and instance flags together, so a static helper is reached by passing
 * null as the form. Site runs an HttpListener on a free loopback port on a background thread and
 * answers from a locked path-to-bytes map, so a test can change a response between clicks. The
 * assembly attribute turns off parallel tests, since every test writes into the same folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalbeVel.Tests
{
    // Drives SoltaRioForm through its private members; the test's output folder is the program's folder.
    internal static class FormDriver
    {
        /// <summary>
        /// A trailing separator is trimmed so that Path.Combine and the parent walk through
        /// Path.GetDirectoryName start from the folder itself rather than from an empty last
        /// segment.
        /// </summary>
        public static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');

        private const BindingFlags Any =
            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// The method is found by name alone, so the name must not be shared by overloads.
        /// </summary>
        public static object Call(object form, string method, params object[] args)
        {
            try
            {
                return typeof(SoltaRioForm).GetMethod(method, Any).Invoke(form, args);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the method's own exception, so tests assert on it rather than on the
                // reflection wrapper.
                throw e.InnerException;
            }
        }

        public static T Get<T>(SoltaRioForm form, string field)
        {
            return (T)typeof(SoltaRioForm).GetField(field, Any).GetValue(form);
        }

        public static string Text(SoltaRioForm form, string control)
        {
            // Left-to-right marks (U+200E), which the form puts around digit runs, are removed so
            // that expected strings can be written without them.
            return Get<Control>(form, control).Text.Replace("\u200E", "");
        }

        public static SoltaRioForm Show()
        {
            SoltaRioForm form = new SoltaRioForm();
            form.Show();
            // Processes the messages queued by Show before the test reads any control.
            Application.DoEvents();
            return form;
        }

        public static void Pump(double seconds)
        {
            // A condition that never holds, together with mustHold false, turns WaitUntil into a
            // plain message-pumping wait of the given length.
            WaitUntil(() => false, seconds, false);
        }

        public static void WaitUntil(Func<bool> condition, double seconds, bool mustHold = true)
        {
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            // Checks after each DoEvents, about every 20 ms, so that UI updates posted from
            // background work are handled before each check; after the deadline the condition is
            // tested once more before asserting.
            while (DateTime.Now < deadline)
            {
                Application.DoEvents();
                if (condition()) return;
                Thread.Sleep(20);
            }
            if (mustHold) Assert.True(condition(), "condition not met within " + seconds + " s");
        }

        public static void Lay(string relativePath, string content)
        {
            string path = Path.Combine(AppDir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Creates any missing folders first, and an existing file is overwritten.
            File.WriteAllText(path, content);
        }

        public static void Remove(params string[] relativePaths)
        {
            foreach (string p in relativePaths)
            {
                string path = Path.Combine(AppDir, p);
                // Folders are deleted recursively and missing paths are skipped, so cleanup in
                // finally blocks can name paths that a test never created.
                if (Directory.Exists(path)) Directory.Delete(path, true);
                else if (File.Exists(path)) File.Delete(path);
            }
        }

        public static bool PortOpen(int port)
        {
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    // A connection that succeeds means something listens on the port; a refusal
                    // raises SocketException and the port counts as closed.
                    c.Connect("127.0.0.1", port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }

    // A small web site on loopback: serves the bytes set for each path, 404 for the rest.
    internal sealed class Site : IDisposable
    {
        /// <summary>
        /// Keys are URL absolute paths such as /setup.exe; the lock is needed because Put runs on
        /// the test thread while Serve reads on the listener thread.
        /// </summary>
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        public readonly string Root;
        private readonly HttpListener listener = new HttpListener();

        public Site()
        {
            // Binding to port 0 lets the OS pick a free port, which is released and then given to
            // the listener.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Root = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Root);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Put(string path, string text)
        {
            Put(path, Encoding.UTF8.GetBytes(text));
        }

        // A null body makes the path answer 404.
        public void Put(string path, byte[] body)
        {
            lock (files)
            {
                if (body == null) files.Remove(path);
                else files[path] = body;
            }
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContext throws once Dispose closes the listener, and that ends the serving
                // thread.
                try { ctx = listener.GetContext(); } catch { return; }
                byte[] body;
                lock (files) files.TryGetValue(ctx.Request.Url.AbsolutePath, out body);
                // Unknown paths get 404 with an empty body, and known paths get status 200 with
                // the stored bytes.
                ctx.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
