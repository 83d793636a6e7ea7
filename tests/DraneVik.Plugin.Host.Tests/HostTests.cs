using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Licensing;
using DraneVik.Plugin.Features.MineRoad;
using DraneVik.Plugin.Features.MineRoad.Logic;
using DraneVik.Plugin.Features.Utilities.Logic;
using Xunit;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// The tests share one host (documents, settings folder), which runs one command at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraneVik.Plugin.Host.Tests;

/// <summary>The add-in's settings folder is a fresh one of the tests' own, so nothing is activated there.</summary>
internal static class Profile
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "dranevik-host-tests-" + Guid.NewGuid().ToString("N"));

    public static void Use()
    {
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
        Environment.SetEnvironmentVariable("APPDATA", Folder);
    }
}

public class HostTests
{
    public HostTests() => Profile.Use();

    [Fact]
    public void EveryCommandClassIsRegistered()
    {
        // With no CommandClass attribute the host searches every type, so commands of every class are found.
        var asm = typeof(PluginApp).Assembly;
        Assert.Empty(asm.GetCustomAttributes<CommandClassAttribute>());
        Type[] types;
        try { types = asm.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); } // windows, where WPF is missing
        var byClass = types.SelectMany(t => Commands(t).Select(name => (Class: t, Name: name))).ToList();
        Assert.Contains(byClass, c => c.Name == "ZALDELIA_INFO");
        Assert.Contains(byClass, c => c.Name == "ZALDELIA_LT_TAO");
        Assert.True(byClass.Select(c => c.Class).Distinct().Count() > 20);

        // Where WPF is missing, members whose signatures name WPF types can't be read; the host passes them by.
        static List<string> Commands(Type t)
        {
            var names = new List<string>();
            try
            {
                foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                    try { names.AddRange(m.GetCustomAttributes<CommandMethodAttribute>().Select(a => a.GlobalName)); }
                    catch (FileNotFoundException) { }
            }
            catch (TypeLoadException) { }
            return names;
        }
    }

    [Fact]
    public void LicenceGateRefusesLockedCommandsAndLetsFreeOnesThrough()
    {
        LicenseGuard.Register();
        var doc = CoreApp.DocumentManager.MdiActiveDocument ?? CoreApp.DocumentManager.Add("");
        var refused = Assert.Throws<Autodesk.AutoCAD.Runtime.Exception>(() =>
            doc.LockDocument(DocumentLockMode.Write, "ZALDELIA_LAYER_CHUAN", "ZALDELIA_LAYER_CHUAN", false));
        Assert.Equal(ErrorStatus.LockViolation, refused.ErrorStatus);
        using (doc.LockDocument(DocumentLockMode.Write, "ZALDELIA_INFO", "ZALDELIA_INFO", false)) { }
        using (doc.LockDocument(DocumentLockMode.Write, "LINE", "LINE", false)) { }
    }

    [Fact]
    public void SettingsRoundTripThroughTheUsersFolder()
    {
        SettingsStore.Save("thuoc-ty-le-test", new ScaleBarSettings { Scale = 2000, Segments = 6, Subdivide = false });
        var back = SettingsStore.Load<ScaleBarSettings>("thuoc-ty-le-test");
        Assert.StartsWith(Profile.Folder, SettingsStore.PathOf("thuoc-ty-le-test"));
        Assert.Equal((2000, 6, false), (back.Scale, back.Segments, back.Subdivide));
    }

    [Fact]
    public void RoadDesignsAreKeptInTheDrawingAndRenamed()
    {
        var db = new Database(true, true);
        RoadService.Save(db, new RoadDesign { Name = "Tuyến 1", StartStation = 125 });
        RoadService.Save(db, new RoadDesign { Name = "Tuyến chính", StartStation = 125 }, "Tuyến 1");
        var kept = Assert.Single(RoadService.List(db));
        Assert.Equal(("Tuyến chính", 125.0), (kept.Name, kept.StartStation));
    }

    [Fact]
    public void UpdateNoticeFollowsSkipAndSnooze()
    {
        var now = new DateTime(2026, 5, 1);
        Version current = new(2, 19, 1), latest = new(2, 20, 0);
        Assert.Equal(NoticeKind.Dialog, UpdateNotice.Decide(current, latest, true, null, default, now));
        Assert.Equal(NoticeKind.Tray, UpdateNotice.Decide(current, latest, true, null, now.AddDays(1), now));
        Assert.Equal(NoticeKind.None, UpdateNotice.Decide(current, latest, true, "2.20.0", default, now));
        Assert.Equal(NoticeKind.None, UpdateNotice.Decide(current, current, true, null, default, now));
    }

    [Fact]
    public void CertificateWithAForgedSignatureIsRefused()
    {
        var now = DateTimeOffset.Now;
        var forged = new SignedCertificate { Payload = Convert.ToBase64String(new byte[] { 1, 2, 3 }), Sig = Convert.ToBase64String(new byte[64]) };
        Assert.Equal(CertStatus.BadSignature, LicenseCertificate.Verify(forged, new byte[91], "m", now, now).Status);
        Assert.Equal(CertStatus.BadSignature, LicenseCertificate.Verify(new SignedCertificate { Payload = "AQID", Sig = "not base64!" }, new byte[91], "m", now, now).Status);
        Assert.Equal(CertStatus.Missing, LicenseCertificate.Verify(new SignedCertificate(), new byte[91], "m", now, now).Status);
    }
}
