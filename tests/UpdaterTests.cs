/*
 * Runs the real updater as a child mono process, from a fresh copy of the app folder whose
 * server.txt points at a test Server. A stub schtasks is put first on PATH for that process. Each
 * test starts and ends with the program's data folder deleted, so no state, report key or
 * installer is carried between tests. Results are read back through Updater.LastState and from the
 * requests the test server received. The tests cover an up-to-date check, a release signed by an
 * unknown key, an unreachable or untrusted server, a ping that acts on updateNow only once, and
 * ReleaseSig.Ok on its own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace EvriTix.Bubble
{
    // The updater as the tasks start it: the real EvriTix.exe run with its flags (Updater.Run reads the process's own
    // command line), from a copy of the app folder with its own server.txt, as root.
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Root is the parent of StatusDir, so deleting it also clears the updates folder beside
        /// it.
        /// </summary>
        static readonly string Root = Path.GetDirectoryName(Updater.StatusDir);
        readonly string tasks = Server.Temp("tasks");

        // The program's folder under CommonApplicationData, fresh as the installer makes it.
        public UpdaterTests()
        {
            // The folder is removed both here and in Dispose, so a test that fails midway still
            // leaves the next one a clean start.
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            Directory.CreateDirectory(Root);
        }

        public void Dispose()
        {
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
        }

        static string AppFolder(string server)
        {
            // Only the listed files are copied, and server.txt is written last so that this copy
            // talks to the given URL.
            string dir = Server.Temp("app"), from = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string f in new[] { "EvriTix.exe", "EvriTix.exe.config", "libevritix-win32.so",
                                         "BouncyCastle.Cryptography.dll", "Microsoft.Web.WebView2.WinForms.dll" })
                File.Copy(Path.Combine(from, f), Path.Combine(dir, f));
            File.WriteAllText(Path.Combine(dir, "server.txt"), server);
            return dir;
        }

        int Run(string app, string flag)
        {
            // The exe path is quoted so that a temp path with spaces stays one argument.
            // UseShellExecute must be false for EnvironmentVariables to take effect.
            ProcessStartInfo si = new ProcessStartInfo("mono", "\"" + Path.Combine(app, "EvriTix.exe") + "\" " + flag) { UseShellExecute = false };
            si.EnvironmentVariables["SCHTASKS_DIR"] = tasks;
            // The stub folder comes first in a colon-separated Unix PATH, so it is found before
            // any other schtasks. SCHTASKS_DIR hands it this test's tasks folder.
            si.EnvironmentVariables["PATH"] = Path.Combine(Server.Repo, "stubs", "schtasks") + ":" + Environment.GetEnvironmentVariable("PATH");
            using (Process p = Process.Start(si))
            {
                // A run still going after 60 seconds is killed and fails the test instead of
                // hanging the suite.
                if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException("EvriTix.exe " + flag + " didn't end"); }
                return p.ExitCode;
            }
        }

        static Dictionary<string, object> Dict(object o, params string[] keys)
        {
            // Walks nested JSON objects one key at a time. For example, Dict(st, "run") returns
            // st["run"]. A missing key throws KeyNotFoundException, and a value that isn't an
            // object throws InvalidCastException.
            foreach (string k in keys) o = ((Dictionary<string, object>)o)[k];
            return (Dictionary<string, object>)o;
        }

        static AsymmetricCipherKeyPair NewKeys()
        {
            // A new random Ed25519 pair is made on each call, so it can never match a release key.
            Ed25519KeyPairGenerator g = new Ed25519KeyPairGenerator();
            g.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
            return g.GenerateKeyPair();
        }

        static string Spki(AsymmetricCipherKeyPair k)
        {
            // The public key is given as base64 of its DER SubjectPublicKeyInfo, the form passed
            // to ReleaseSig.Ok as a key.
            return Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(k.Public).GetEncoded());
        }

        static string Sign(AsymmetricCipherKeyPair k, string version, string sha256)
        {
            // The signed text is the version, a newline, then the hash, in UTF-8. For example,
            // "4.6.0\n" followed by 64 hex characters.
            byte[] text = Encoding.UTF8.GetBytes(version + "\n" + sha256);
            Ed25519Signer s = new Ed25519Signer();
            s.Init(true, k.Private);
            s.BlockUpdate(text, 0, text.Length);
            return Convert.ToBase64String(s.GenerateSignature());
        }

        [Fact]
        public void UpdateIsCurrentOrRefusesAReleaseNotSignedByEvriTix()
        {
            using (Server s = new Server())
            {
                string app = AppFolder(s.Url), setup = Path.Combine(Root, "updates", "EvriTix-App-Setup.exe");

                // The same version: up to date, and a leftover installer is removed.
                Directory.CreateDirectory(Path.GetDirectoryName(setup));
                File.WriteAllText(setup, "old");
                Assert.Equal(0, Run(app, "--update"));
                Assert.Equal("current", Json.Str(Updater.LastState(), "state"));
                Assert.False(File.Exists(setup));

                // A newer version, really signed, but by a key that isn't a release key.
                byte[] installer = Encoding.ASCII.GetBytes("MZ newer installer");
                File.WriteAllBytes(Path.Combine(s.Dir, "EvriTix-App-Setup.exe"), installer);
                string hash;
                // Lower-case hex with the dashes removed gives 64 characters, the same form that
                // is signed.
                using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(installer)).Replace("-", "").ToLowerInvariant();
                s.Settings(Json.Write(new Dictionary<string, object> { { "version", "4.6.0" }, { "sig", Sign(NewKeys(), "4.6.0", hash) } }));
                Assert.Equal(1, Run(app, "--update"));
                Dictionary<string, object> st = Updater.LastState(), run = Dict(st, "run");
                Assert.Equal("error", Json.Str(st, "state"));
                Assert.Contains("isn't signed by EvriTix", Json.Str(st, "error"));
                Assert.Equal("verify", Json.Str(Dict(run, "error"), "step"));
                // The run stopped at verify, before any download step was recorded, so no
                // installer was written.
                Assert.False(Dict(run, "steps").ContainsKey("download"));
                Assert.False(File.Exists(setup));
                // The server got that run's report, with this computer's key.
                string key = Updater.ReportKey();
                Assert.Equal(64, key.Length);
                Dictionary<string, object> report = Dict(s.Received("update-report").Last(), "body");
                Assert.Equal(key, Json.Str(report, "key"));
                // Matching run ids show that the report describes this same run and not an earlier
                // one.
                Assert.Equal(run["id"], Dict(report, "run")["id"]);
                Assert.Equal("verify", Json.Str(Dict(report, "run", "error"), "step"));

                // The bubble is told the state, the run and the key.
                App.NewHome();
                App.Settle(s.Url);
                // The mark comes after the home and server setup but before the app starts, so
                // Wait looks at what this app instance sent.
                int m = App.Mark();
                using (App a = new App())
                {
                    a.Ready();
                    // All four fragments must appear. The run id is matched unquoted because it is
                    // a number, and the key is matched quoted.
                    App.Wait(a.View, m, "\"type\":\"update\"", "\"state\":\"error\"", "\"id\":" + run["id"], "\"key\":\"" + key + "\"");
                }
            }
        }

        [Fact]
        public void UpdateTellsAnUnreachableServerFromAnUntrustedOne()
        {
            // Nothing listens on port 1, so the connection fails and gives the reach error. The
            // untrusted server below does answer, which gives a different message.
            Assert.Equal(1, Run(AppFolder("https://localhost:1"), "--update"));
            Assert.Equal("Can't reach the EvriTix server", Json.Str(Updater.LastState(), "error"));
            using (Server s = new Server(untrusted: true))
            {
                Assert.Equal(1, Run(AppFolder(s.Url), "--update"));
                Assert.Equal("This computer doesn't trust the EvriTix server's certificate for all users", Json.Str(Updater.LastState(), "error"));
            }
        }

        [Fact]
        public void PingActsOnAFreshUpdateNowOnce()
        {
            using (Server s = new Server())
            {
                // A fixed key of 64 'a's is written in advance, so the ping's key can be checked
                // exactly.
                string app = AppFolder(s.Url), key = new string('a', 64);
                Directory.CreateDirectory(Updater.StatusDir);
                File.WriteAllText(Path.Combine(Updater.StatusDir, "report-key.txt"), key);
                s.Settings("{\"version\":\"4.6.0\",\"updateNow\":5}");

                // Nobody has the app open: the ping goes on into a check, marked as the ping's.
                Assert.Equal(1, Run(app, "--ping"));
                Dictionary<string, object> ping = Dict(s.Received("updater-ping").Single(), "body");
                Assert.Equal(key, Json.Str(ping, "key"));
                Assert.Equal("4.5.0", Json.Str(ping, "version"));
                // The default of -1 makes a missing users field fail the check, instead of reading
                // as 0.
                Assert.Equal(0, Json.Int(ping, "users", -1));
                Assert.Equal("ping", Json.Str(Dict(Updater.LastState(), "run"), "via"));
                Assert.Single(s.Received("update-report"));

                // The same request again is not acted on.
                Assert.Equal(0, Run(app, "--ping"));
                // The second ping is still sent, but no second report follows, so the same
                // updateNow value started no new check.
                Assert.Equal(2, s.Received("updater-ping").Count);
                Assert.Single(s.Received("update-report"));
            }
        }

        [Fact]
        public void ReleaseSigTakesOnlyASignatureByOneOfItsKeysOverVersionAndHash()
        {
            AsymmetricCipherKeyPair k = NewKeys();
            string[] keys = { Spki(k) }, other = { Spki(NewKeys()) };
            string hash = new string('0', 64), sig = Sign(k, "4.6.0", hash);
            Assert.True(ReleaseSig.Ok("4.6.0", hash, sig, keys));
            // Each false case changes one thing from the true case: the version, a signature that
            // can't be parsed, or the list of keys.
            Assert.False(ReleaseSig.Ok("4.6.1", hash, sig, keys));
            Assert.False(ReleaseSig.Ok("4.6.0", hash, "not base64!", keys));
            Assert.False(ReleaseSig.Ok("4.6.0", hash, sig, other));
        }
    }
}
