// The desktop assembly is marked Windows-only; these paths run on Linux as well.
#pragma warning disable CA1416
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using SyvoLio.Desktop;

namespace SyvoLio.Tests;

/// <summary>Issue 5 through SyvoLioClient against the stand-in: account, saved sessions, library, updates.</summary>
public class ClientAccountTests(ControlServerFixture server) : IClassFixture<ControlServerFixture>
{
    [Fact]
    public async Task SignsInShowsTheAccountAndSigningOutRevokesTheToken()
    {
        await using var rig = new ClientRig(server);
        await rig.SignIn();
        var state = await rig.State();
        Assert.True((bool)state["signedIn"]!);
        Assert.Equal("player@example.com", (string?)state["email"]);
        Assert.Equal("Player One", (string?)state["displayName"]);
        // Keeps the bearer the handler last sent, so after logout the test can show the server
        // itself refuses that same token with 401, not just that the client dropped it.
        var token = rig.Handler.Bearer!;

        await rig.Do(c => c.Logout());
        state = await rig.State();
        Assert.False((bool)state["signedIn"]!);
        Assert.Null((string?)state["email"]);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Call(HttpMethod.Get, "/api/v1/me", token)).Status);
    }

    [Fact]
    public async Task SigningOutWhileAnAppIsRoutedReleasesItsLeaseAndReportsNoExpiredSignIn()
    {
        await using var rig = new ClientRig(server);
        await rig.SignIn();
        await rig.Do(c => c.AddApp("aurora-racers"));
        await rig.Do(c => c.Logout());
        // All is also true when the device has no leases left. The wait ends once no lease for
        // this device is in the active state, with 5 as the limit passed to Eventually.
        await ClientRig.Eventually(async () => (await server.Leases(rig.Device)).All(l => (string?)l["state"] != "active"), 5);
        // The extra half second lets a notice that follows the release show up before the check,
        // so a null here means none came.
        await Task.Delay(500);
        Assert.Null((string?)(await rig.State())["signInNotice"]);
    }

    [Fact]
    public async Task ARefusedPasswordIsReportedAndLeavesTheClientSignedOut()
    {
        await using var rig = new ClientRig(server);
        // Only the password differs from the rig's usual sign-in, so the refusal comes from the
        // password.
        var error = await Assert.ThrowsAsync<ApiException>(() => rig.SignIn(password: "wrong-horse-42"));
        Assert.Equal("Wrong email or password.", error.Message);
        var state = await rig.State();
        Assert.False((bool)state["signedIn"]!);
        // A refused password must not read as a ban, so banReason stays absent.
        Assert.Null(state["banReason"]);
    }

    [Fact]
    public async Task ABanIsShownAndANewClientOnTheSameFolderStartsBanned()
    {
        const string reason = "Payment was reversed for this account.";
        // The same folder is handed to two rigs in turn, and only the second gets ownsFolder:
        // true. That lets the second client read what the first left behind.
        var folder = Directory.CreateTempSubdirectory("syvolio-client-").FullName;
        await using (var rig = new ClientRig(server, folder))
        {
            await rig.SignIn("banned@example.com", "banned-pass-1");
            var state = await rig.State();
            Assert.False((bool)state["signedIn"]!);
            Assert.Equal(reason, (string?)state["banReason"]);
        }

        await using var next = new ClientRig(server, folder, ownsFolder: true);
        // The reason is read from saved preferences before any call is made, which shows the ban
        // outlived the first client.
        Assert.Equal(reason, await next.Get(c => c.Preferences.AccountBanReason));
        // Restoring a session keeps the saved ban instead of clearing it.
        await next.Do(c => c.RestoreSession());
        Assert.Equal(reason, (string?)(await next.State())["banReason"]);
    }

    [Fact]
    public async Task ASignInWithoutRememberMeIsNotSavedForTheNextClient()
    {
        var folder = Directory.CreateTempSubdirectory("syvolio-client-").FullName;
        await using (var rig = new ClientRig(server, folder)) await rig.SignIn();
        // Without remember, no session.dat exists at all, so the next client has nothing to
        // restore.
        Assert.False(File.Exists(Path.Combine(folder, "session.dat")));

        await using var next = new ClientRig(server, folder, ownsFolder: true);
        await next.Do(c => c.RestoreSession());
        var state = await next.State();
        Assert.False((bool)state["signedIn"]!);
        // Off Windows the store cannot open at all (no ProtectedData): the client says so in a notice.
        if (OperatingSystem.IsWindows()) Assert.Null((string?)state["signInNotice"]);
    }

    /// <summary>Windows only: RememberedSessionStore keeps the session through DPAPI.</summary>
    [ClientFact(Windows = true)]
    public async Task ARememberedSignInIsRestoredByTheNextClient()
    {
        var folder = Directory.CreateTempSubdirectory("syvolio-client-").FullName;
        string token;
        await using (var rig = new ClientRig(server, folder))
        {
            // remember: true is the only difference from the test above, and it makes the session
            // survive into the next client.
            await rig.Do(c => c.Login("player@example.com", "correct-horse-42", remember: true));
            token = rig.Handler.Bearer!;
        }
        await using var next = new ClientRig(server, folder, ownsFolder: true);
        await next.Do(c => c.RestoreSession());
        var state = await next.State();
        Assert.True((bool)state["signedIn"]!);
        Assert.Equal("player@example.com", (string?)state["email"]);
        // The restored client sends the first client's exact token, so the session was reused, not
        // signed in afresh.
        Assert.Equal(token, next.Handler.Bearer);
        // Four games means restoring also loaded the library.
        Assert.Equal(4, state["games"]!.AsArray().Count);
    }

    [Fact]
    public async Task SignInCachesEachArtworkUnderItsSha256AndARefreshRefusesBytesThatDoNotMatch()
    {
        await using var rig = new ClientRig(server);
        await rig.SignIn();
        var folder = await rig.Get(c => c.ArtworkDirectory);
        var files = Directory.GetFiles(folder);
        Assert.Equal(4, files.Length);
        foreach (var file in files)
            Assert.Equal(Path.GetFileNameWithoutExtension(file), Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file))));
        var images = (await rig.State())["games"]!.AsArray().Select(g => Path.GetFileName((string)g!["image"]!));
        // Both sides are sorted, so equal sequences mean every game's image is one of the cached
        // files and every cached file is used by a game.
        Assert.Equal(files.Select(Path.GetFileName).Order(), images.Order());

        // The refresh has to fetch one artwork again, and the bytes it gets do not hash to the name.
        File.Delete(files[0]);
        // The After hook runs once the server has answered and replaces only artwork bodies. The
        // refetched picture then cannot hash to its expected name.
        rig.Handler.After = (request, response) =>
        {
            if (request.RequestUri!.AbsolutePath.StartsWith("/assets/artwork/")) response.Content = new ByteArrayContent("not the picture"u8.ToArray());
            return Task.CompletedTask;
        };
        var error = await Assert.ThrowsAnyAsync<IOException>(() => rig.Do(c => c.Refresh()));
        Assert.Equal("Couldn't cache game artwork. Please refresh again.", error.Message);
        // The deleted file stays missing and the other three remain, so the refused download left
        // no file behind.
        Assert.Equal(files.Skip(1).Order(), Directory.GetFiles(folder).Order());
    }

    [Fact]
    public void ReleaseVersionsCompareByNumberAndAnyVersionIsAboveNone()
    {
        static ReleaseVersion V(string text) => ReleaseVersion.Parse(text);
        // Each part compares as a number, so 0.0.10 is above 0.0.9 and 0.10.0 is above 0.9.99.
        Assert.True(V("0.0.10").CompareTo(V("0.0.9")) > 0);
        Assert.True(V("0.10.0").CompareTo(V("0.9.99")) > 0);
        Assert.True(V("1.0.0").CompareTo(V("0.99.99")) > 0);
        // Leading zeros don't count: 1.02.3 equals 1.2.3.
        Assert.Equal(0, V("1.02.3").CompareTo(V("1.2.3")));
        // Comparing with null always gives a positive result, and a leading v makes Parse throw
        // FormatException.
        Assert.True(V("0.0.0").CompareTo(null) > 0);
        Assert.Throws<FormatException>(() => V("v1.2.3"));
    }

    [Fact]
    public async Task AnUpdateCheckRefusesATamperedSignatureAndOffersASignedRelease()
    {
        var release = new SignedRelease("an installer"u8.ToArray());
        await using var rig = new ClientRig(server, updates: release.Service());
        // Tampered is read on every reply, so flipping it between the two checks changes only the
        // envelope served after the flip.
        release.Tampered = true;
        await rig.Do(c => c.CheckUpdates());
        var update = (await rig.State())["update"]!;
        // A refused signature offers no version, only the generic failure message.
        Assert.Null((string?)update["version"]);
        Assert.Equal("Update check failed. Try again later.", (string?)update["checkMessage"]);

        release.Tampered = false;
        await rig.Do(c => c.CheckUpdates());
        update = (await rig.State())["update"]!;
        Assert.Equal("0.0.19", (string?)update["version"]);
        Assert.True((bool)update["canInstall"]!);
    }

    [Fact]
    public async Task AnInstallerThatDoesNotMatchItsSha256IsDeletedAndNeverLaunched()
    {
        // The manifest's sha256 is computed from installer while the download serves different
        // bytes, so the check after download cannot pass.
        var release = new SignedRelease("an installer"u8.ToArray(), served: "another file"u8.ToArray());
        var launched = new List<string>();
        // launchUpdate only records what would be launched, so an empty list proves nothing ran.
        await using var rig = new ClientRig(server, updates: release.Service(), launchUpdate: launched.Add);
        await rig.Do(c => c.CheckUpdates());

        var error = await Assert.ThrowsAnyAsync<IOException>(() => rig.Do(c => c.InstallUpdate()));
        Assert.Equal("Installer SHA-256 mismatch.", error.Message);
        Assert.Empty(launched);
        // The mismatched installer is removed from the updates folder, which ends up with no
        // files.
        Assert.Empty(Directory.GetFiles(Path.Combine(rig.Folder, "updates")));
        Assert.True((bool)(await rig.State())["update"]!["error"]!);
    }

    /// <summary>
    /// Release 0.0.19 signed with a test Ed25519 key (through BouncyCastle)
    /// and answered in-process: the envelope, and the served bytes at its download address.
    /// </summary>
    sealed class SignedRelease(byte[] installer, byte[]? served = null)
    {
        /// <summary>
        /// Origin is the base the manifest's download url is built on.
        /// </summary>
        static readonly Uri Origin = new("https://updates.test");
        /// <summary>
        /// Marked volatile because the test sets it while Reply may read it on whichever thread
        /// runs the request.
        /// </summary>
        public volatile bool Tampered;
        /// <summary>
        /// A single random 32-byte seed per release, so the public key given to UpdateService and
        /// every signature come from the same Ed25519 key.
        /// </summary>
        readonly byte[] _seed = RandomNumberGenerator.GetBytes(32);

        public UpdateService Service()
        {
            // Signs an empty message only to get the public key, and throws that signature away.
            Sign([], out var key);
            // Both the HttpClient and the handler factory answer through Reply, so the envelope
            // and the download never leave the process. The 0.0.18 passed here is below the 0.0.19
            // the manifest offers.
            return new(new HttpClient(new Answer(Reply)), key, Origin, "0.0.18", () => new Answer(Reply));
        }

        HttpResponseMessage Reply(HttpRequestMessage request)
        {
            // Only the installer path gets file bytes, and every other path gets the signed
            // envelope.
            if (request.RequestUri!.AbsolutePath == "/downloads/SyvoLio-Setup-0.0.19.exe")
                return new(HttpStatusCode.OK) { Content = new ByteArrayContent(served ?? installer) };
            var manifest = JsonSerializer.SerializeToUtf8Bytes(new
            {
                format = 1, product = "SyvoLio", channel = "release", version = "0.0.19",
                url = new Uri(Origin, "/downloads/SyvoLio-Setup-0.0.19.exe").ToString(), size = installer.Length,
                sha256 = Convert.ToHexStringLower(SHA256.HashData(installer)), notes = "Test release.", published = 1_700_000_000,
            });
            // The exact serialized bytes are signed and then carried base64-encoded, so the check
            // covers those bytes and not a re-serialized form.
            var signature = Sign(manifest, out _);
            // Flipping one bit of the first signature byte is enough to make Ed25519 verification
            // fail.
            if (Tampered) signature[0] ^= 1;
            var envelope = new JsonObject { ["format"] = 1, ["manifest"] = Convert.ToBase64String(manifest), ["signature"] = Convert.ToBase64String(signature) };
            return new(HttpStatusCode.OK) { Content = new StringContent(envelope.ToJsonString()) };
        }

        byte[] Sign(byte[] message, out byte[] publicKey)
        {
            // The private key is read from the seed at offset 0. The public key it yields is
            // therefore the same on every call.
            var key = new Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters(_seed, 0);
            publicKey = key.GeneratePublicKey().GetEncoded();
            var signer = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
            signer.Init(true, key);
            signer.BlockUpdate(message, 0, message.Length);
            return signer.GenerateSignature();
        }
    }

    /// <summary>
    /// Answers each request synchronously with whatever reply returns, so no network is used.
    /// </summary>
    sealed class Answer(Func<HttpRequestMessage, HttpResponseMessage> reply) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) => Task.FromResult(reply(request));
    }
}
