using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static SelnoLia.Tests.TestWindows;
namespace SelnoLia.Tests {
    public class CloudAccountTests {
        [Fact]
        public void Job2_ConnectCloudByPasswordSavesProtectedSessionAndShowsWrongPassword() {
            using (var server = new TestServer()) {
                var store = new Store(NewDir("profile")); string wrong = null; int shown = 0;
                using (var engine = new Engine(store)) using (var sync = new SyncEngine(store)) using (var form = new MainForm(store, engine, sync, true)) {
                    form.PresentConnectionDialog = (dialog, owner) => {
                        shown++; var status = Private<Label>(dialog, "status"); var before = status.Text;
                        Private<TextBox>(dialog, "server").Text = server.Url; Press(dialog, "Přihlásit uživatelským jménem a heslem");
                        Private<TextBox>(dialog, "login").Text = server.User; Private<TextBox>(dialog, "password").Text = "spatne-heslo";
                        Press(dialog, "Přihlásit se"); Until(() => status.Text != before, "chybné heslo"); wrong = status.Text;
                        Private<TextBox>(dialog, "password").Text = server.Password; Press(dialog, "Přihlásit se"); Until(() => dialog.DialogResult == DialogResult.OK, "přihlášení");
                        return dialog.DialogResult;
                    };
                    form.ConnectCloud();
                    Assert.Equal("Nesprávné uživatelské jméno nebo heslo.", wrong);
                    var saved = store.GetSettings().CloudConnection; var session = Safety.Unprotect(saved.ProtectedSession);
                    Assert.Equal(server.User, saved.LoginName); Assert.Equal("", saved.ProtectedLoginPassword); Assert.Matches("^[a-f0-9]{32}$", saved.CloudWorkspaceId);
                    Assert.DoesNotContain(session, File.ReadAllText(Path.Combine(store.Root, "settings.json")));
                    Assert.Equal(server.User, new CloudClient(saved).Me().username);
                    form.ConnectCloud(); // Propojit / obnovit účet: the same account again, against the saved workspace
                    Assert.Equal(2, shown); Assert.NotEqual(session, Safety.Unprotect(store.GetSettings().CloudConnection.ProtectedSession));
                }
            }
        }

        [Fact]
        public void Job3_PairingConfirmedOnTheWebPageGivesTheDesktopASession() {
            using (var server = new TestServer()) {
                var desktop = new Destination { ServerUrl = server.Url }; var api = new CloudClient(desktop);
                var start = api.PairStart(); var code = CloudClient.Text(start, "code"); var secret = CloudClient.Text(start, "secret");
                Assert.Equal("", CloudClient.Text(api.PairPoll(secret), "session"));
                // The user signs in on the page the desktop opened and confirms.
                new WebClient().UploadValues(server.Url + "/desktop-connect", new NameValueCollection { { "code", code }, { "username", server.User }, { "password", server.Password } });
                var session = CloudClient.Text(api.PairPoll(secret), "session"); Assert.NotEqual("", session);
                api.AcceptDesktopSession(session);
                Assert.Equal(session, Safety.Unprotect(desktop.ProtectedSession));
                Assert.Equal(server.User, api.Me().username);
                Assert.Equal(404, Assert.Throws<CloudException>(() => api.PairPoll(secret)).Status);
            }
        }

        [Fact]
        public void Job4_CloudStorageSignInFolderNewFolderAndVerify() {
            using (var server = new TestServer()) {
                Destination result;
                using (var dialog = new TargetDialog(new Destination())) {
                    Private<TextBox>(dialog, "server").Text = server.Url; Private<TextBox>(dialog, "login").Text = server.User; Private<TextBox>(dialog, "password").Text = server.Password;
                    var accounts = Private<ComboBox>(dialog, "accounts"); var status = Private<Label>(dialog, "status");
                    Assert.Empty(Run(dialog, "Connect")); Assert.StartsWith("Přihlášení potvrzeno", status.Text);
                    Assert.Equal(new[] { TestServer.StorageName + " · DravoNia", TestServer.OtherStorageName + " · DravoNia" }, accounts.Items.Cast<object>().Select(x => x.ToString()));
                    accounts.SelectedIndex = 1;
                    // The modal pickers run their own loops: the steps answer them as the user would (an error box fails the test).
                    Func<Form,bool> picker = f => f is CloudFolderDialog;
                    Assert.Empty(Run(dialog, "ChooseFolder",
                        (picker, f => Press(f, "Nová složka")),
                        (f => f.Text == "Nová složka", f => { All(f).OfType<TextBox>().First().Text = "Projekty 2024"; Press(f, "Uložit"); }),
                        (picker, f => Press(f, "Použít vybranou složku"))));
                    Assert.Equal("DravoNia\\Projekty 2024", Private<TextBox>(dialog, "root").Text);
                    Press(dialog, "Uložit"); result = dialog.Result;
                }
                var folder = new CloudClient(result).Files().Single(f => f.id == result.Root);
                Assert.Equal(new[] { "Projekty 2024", "folder", "" }, new[] { folder.name, folder.kind, folder.parent });
                Assert.Equal(server.OtherStorageId, result.CloudAccountId);
                Transports.Test(Json.Clone(result), NewDir("probes")); // Ověřit připojení
                var probe = new CloudClient(result).Files().Single(f => f.kind == "file");
                Assert.True(probe.ready && probe.trashed && probe.account_id == server.OtherStorageId);
                Assert.Equal("_connection-tests", new CloudClient(result).Files().Single(f => f.id == probe.parent).name);
                using (var edit = new TargetDialog(result)) { // another address keeps no session, account or folder of this one
                    Private<TextBox>(edit, "server").Text = "http://localhost:9";
                    Assert.Throws<InvalidDataException>(() => Press(edit, "Uložit")); Assert.Equal("", Private<Destination>(edit, "working").ProtectedSession);
                }
            }
        }
    
        [Theory]
        [InlineData("https://cloud.example", true)]
        [InlineData("http://127.0.0.1:8085", true)]
        [InlineData("http://cloud.example", false)]
        [InlineData("ftp://cloud.example", false)]
        [InlineData("https://jan:heslo@cloud.example", false)]
        [InlineData("https://cloud.example/slozka", false)]
        [InlineData("cloud.example", false)]
        public void ValidateOriginAcceptsHttpsAndLoopbackHttpOnly(string text, bool ok) {
            if (ok) Assert.Equal(text.TrimEnd('/'), CloudClient.ValidateOrigin(text).GetLeftPart(UriPartial.Authority));
            else Assert.Throws<InvalidDataException>(() => CloudClient.ValidateOrigin(text));
        }

        [Fact]
        public void VisibleOnlyBelowTheRootWithNothingTrashedOnThePath() {
            var root = new CloudFile { id = "r", parent = "" }; var mid = new CloudFile { id = "m", parent = "r", trashed = true }; var file = new CloudFile { id = "f", parent = "m" }; var outside = new CloudFile { id = "o", parent = "" };
            var files = new List<CloudFile> { root, mid, file, outside };
            Assert.False(CloudClient.Visible(file, files, "r"));
            mid.trashed = false; Assert.True(CloudClient.Visible(file, files, "r")); Assert.True(CloudClient.Visible(root, files, "r"));
            Assert.False(CloudClient.Visible(outside, files, "r")); Assert.False(CloudClient.Visible(file, files, "o"));
            root.trashed = true; Assert.False(CloudClient.Visible(file, files, "r"));
        }

        [Theory]
        [InlineData("0123456789abcdef0123456789abcdef", true)]
        [InlineData("0123456789ABCDEF0123456789ABCDEF", false)]
        [InlineData(null, false)]
        public void IdAcceptsOnly32LowercaseHex(string id, bool ok) {
            if (ok) Assert.Equal(id, CloudClient.Id(id)); else Assert.Throws<InvalidDataException>(() => CloudClient.Id(id));
        }

        [Fact]
        public void ExpiredSessionSignsInAgainWithAKeptPassword() {
            using (var server = new TestServer()) {
                var kept = server.SignedIn(true); Assert.Equal(server.Password, Safety.Unprotect(kept.ProtectedLoginPassword));
                kept.ProtectedSession = Safety.Protect("vyprselo");
                var id = new CloudClient(kept).CreateFolder("", "Po obnovení");
                Assert.NotEqual("vyprselo", Safety.Unprotect(kept.ProtectedSession)); Assert.Contains(new CloudClient(kept).Files(), f => f.id == id);
            }
        }
    }
}
