/*
 * Maps a signed-in account to a local data folder under LocalApplicationData\ObtaRix, named by the
 * SHA-256 hex of the account id. A named mutex serializes the choice across processes. Once the
 * owner marker exists, only the account whose hash it holds gets the shared root and every other
 * account gets its own folder.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;

namespace ObtaRix.Desktop;

internal static class AccountWorkspace
{
    internal static string Resolve(JsonNode session, bool resumed)
    {
        var account = session["user"]?["id"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(account))
        {
            throw new InvalidOperationException("登录结果缺少账号 ID。");
        }

        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account)));
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObtaRix");
        var workspace = Path.Combine(root, "Accounts", hash);
        using var mutex = new Mutex(false, @"Local\ObtaRix.AccountWorkspace");
        // An AbandonedMutexException still hands ownership to this thread, so the work continues
        // under the lock.
        try { mutex.WaitOne(); } catch (AbandonedMutexException) { }
        try
        {
            var owner = Path.Combine(root, "legacy-workspace-owner");
            if (File.Exists(owner))
            {
                return File.ReadAllText(owner) == hash ? root : workspace;
            }
            // Migration is offered only to an account with no folder yet, and only while root
            // holds a shell-state.json.
            if (!Directory.Exists(workspace) && File.Exists(Path.Combine(root, "shell-state.json")))
            {
                var identity = session["user"]?["account"]?.GetValue<string>() ?? "";
                // A resumed session claims the root without asking; for a fresh login the dialog
                // defaults to No.
                if (resumed || MessageBox.Show("将本机旧版的店铺和工作区归入账号 " + identity + "？选择“否”将使用空工作区。",
                    "迁移旧版店铺", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    // Writing a temporary file and then moving it means the marker never appears
                    // half written.
                    var pending = owner + ".tmp";
                    File.WriteAllText(pending, hash);
                    File.Move(pending, owner);
                    return root;
                }
            }
            Directory.CreateDirectory(workspace);
            return workspace;
        }
        finally { mutex.ReleaseMutex(); }
    }
}
