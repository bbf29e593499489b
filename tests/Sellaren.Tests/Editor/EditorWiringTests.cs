using System.Reflection;
using System.Xml.Linq;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using Sellaren.WinUI;
using Sellaren.WinUI.Controls;
using Xunit;

namespace Sellaren.Tests.Editor;

/// <summary>
/// What the editing window's menus, buttons and settings reach. The window can't open here, and
/// running any of MainWindow's or LayoutDesigner's own code starts their WinRT brushes, so each
/// test takes the window's markup as XML, runs a closure of its own where it can, and otherwise
/// reads the compiled handler: the calls it makes and the jump table it switches by.
/// </summary>
public class EditorWiringTests
{
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

    private static XDocument Markup() => XDocument.Load(Path.Combine(AppContext.BaseDirectory, "src", "MainWindow.xaml"));

    private static void Set(object target, string name, object? value)
    {
        var member = target.GetType().GetMember(name, Members).Single();
        if (member is FieldInfo field) field.SetValue(target, value);
        else ((PropertyInfo)member).SetValue(target, value);
    }

    private static IEnumerable<Type> Nested(Type type) => type.GetNestedTypes(Members).SelectMany(n => Nested(n).Prepend(n));

    /// <summary>The compiled bodies of every closure and state machine a method's lambdas made.</summary>
    private static IEnumerable<MethodBase> Lambdas(Type owner, string method) =>
        Nested(owner).Where(t => t.FullName!.Contains($"<{method}>") || t.GetMethods(Members).Any(m => m.Name.Contains($"<{method}>")))
            .SelectMany(t => t.GetMethods(Members));

    /// <summary>The names of the methods a body calls or makes a delegate of.</summary>
    private static IEnumerable<string> Calls(MethodBase body)
    {
        var il = body.GetMethodBody()?.GetILAsByteArray() ?? [];
        for (var i = 1; i + 4 < il.Length; i++)
        {
            if (il[i] is not (0x28 or 0x6F) && !(il[i] == 0x06 && il[i - 1] == 0xFE)) continue;
            string? name = null;
            try { name = body.Module.ResolveMethod(BitConverter.ToInt32(il, i + 1))?.Name; }
            catch (Exception e) when (e is ArgumentException or BadImageFormatException) { }
            if (name is not null) yield return name;
        }
    }

    [Fact]
    public void TheSavedGuideSnapIsTheSnapTheDesignerDragsBy()
    {
        // RegisterSettings writes the saved setting into the window's _snapToGuides; ApplyGuideSnap
        // reads the designer's SnapToGuides. (Running either would start the window's WinRT
        // brushes, so their compiled bodies are read instead.)
        var snap = typeof(MainWindow).GetProperty("_snapToGuides", Members);
        Assert.NotNull(snap);
        Assert.Contains("set_SnapToGuides", Calls(snap.SetMethod!));
        Assert.Contains("get_SnapToGuides", Calls(snap.GetMethod!));
        Assert.Contains("set__snapToGuides", Calls(typeof(MainWindow).GetMethod("RegisterSettings", Members)!));
    }

    [Fact]
    public void AStyleImportLeavesAPictureTheFaceNeverSetUnset()
    {
        // ImportSkinClicked's RemapAsset over a source face with no such picture, as the import
        // hands it to RemapElementAssets for each element.
        var closure = Nested(typeof(LayoutDesigner)).Single(t => t.GetMethods(Members).Any(m => m.Name.Contains("g__RemapAsset")));
        var state = Activator.CreateInstance(closure)!;
        Set(state, "source", new LayoutBundle(new LayoutManifest { Id = "S", Name = "Source" }));
        Set(state, "oldToNew", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        var remap = closure.GetMethods(Members).Single(m => m.Name.Contains("g__RemapAsset")).CreateDelegate<Func<string, string>>(state);

        var lamp = (LampElement)ElementAssets.Remap(new LampElement { Id = "a", Name = "a", OnImage = "assets/gone.png" }, remap);
        Assert.Null(lamp.OffImage);
        Assert.Null(lamp.OnImage);
    }

    [Fact]
    public void TheCutIntoSymbolsButtonCutsTheBandRatherThanAskingForAnotherPicture()
    {
        var calls = Lambdas(typeof(MainWindow), "BuildCutBandButton").SelectMany(Calls).ToList();
        Assert.Contains("PrepareReelSymbolsAsync", calls);
        Assert.DoesNotContain("ImportReelBandAsync", calls);
    }

    [Fact]
    public void EachZoomLevelOnTheMenuIsThePercentageItShowsWithinTheViewsRange()
    {
        var levels = Markup().Descendants().Where(e => (string?)e.Attribute("Click") == "OnMenuZoomLevel").ToList();
        var fit = (double)typeof(CabinetView).GetField("MinZoom", Members)!.GetRawConstantValue()! * 100;
        var most = (double)typeof(CabinetView).GetField("MaxZoom", Members)!.GetRawConstantValue()! * 100;

        Assert.NotEmpty(levels);
        foreach (var item in levels)
        {
            // As OnMenuZoomLevel reads the Tag and SetZoomPercent takes it.
            Assert.True(double.TryParse((string?)item.Attribute("Tag"), out var percent));
            Assert.Equal((string?)item.Attribute("Text"), $"{percent}%");
            Assert.InRange(percent, fit, most);
        }
    }

    [Fact]
    public void AKeyAnotherButtonHoldsReachesTheQuestionWhetherToReplaceIt()
    {
        // The capture handler's switch over the outcome compiles to a jump table indexed from
        // Cancelled; Conflict must land where Ready does, the branch that asks ConfirmReplaceAsync.
        var handler = Lambdas(typeof(KeyMappingWindow), "WireRow").Single(m => Calls(m).Contains("ConfirmReplaceAsync"));
        var il = handler.GetMethodBody()!.GetILAsByteArray()!;
        var at = Enumerable.Range(2, il.Length - 7).Single(i => il[i] == 0x45 && il[i - 2] == 0x17 && il[i - 1] == 0x59 && BitConverter.ToInt32(il, i + 1) == 4);
        int Target(KeyChordCaptureOutcome outcome) => BitConverter.ToInt32(il, at + 5 + 4 * ((int)outcome - 1));

        Assert.Equal(Target(KeyChordCaptureOutcome.Ready), Target(KeyChordCaptureOutcome.Conflict));
        Assert.NotEqual(Target(KeyChordCaptureOutcome.Ready), Target(KeyChordCaptureOutcome.Reserved));
    }

    [Fact]
    public void TheDeveloperMenuOpensTheSpoilersWindow()
    {
        var developer = Markup().Descendants().Single(e => (string?)e.Attribute(X + "Name") == "MenuDeveloper");
        var item = developer.Elements().Single(e => (string?)e.Attribute("Text") == "Spoilers...");
        Assert.Equal("OnMenuDevSpoilers", (string?)item.Attribute("Click"));
        Assert.Contains("OnMenuDevSpoilers", Calls(typeof(MainWindow).GetMethod(nameof(MainWindow.Connect))!));
    }

    [Fact]
    public void APluto6BoardWindowsEditGoesIntoTheLayoutAsAStepToUndo()
    {
        // Hooked where the program and profile edits are, and put into the working manifest
        // under its key through an undo step.
        Assert.Contains("add_BoardSectionEdited", Calls(typeof(MainWindow).GetMethod("AttachAutoplayStops", Members)!));
        Assert.Contains(Lambdas(typeof(MainWindow), "AttachAutoplayStops"), m => Calls(m).Contains("ApplyBoardSectionEdit"));
        var apply = Calls(typeof(MainWindow).GetMethod("ApplyBoardSectionEdit", Members)!).ToList();
        Assert.Contains("set__workingManifest", apply);
        Assert.Contains("PushAction", apply);
    }

    [Fact]
    public void AStartersProfileQuestionsAreAskedOnTheWindowsThread()
    {
        // The starter build runs on the pool; the resolver ProgramContext hands it goes through OnUiThreadAsync.
        Assert.Contains(Lambdas(typeof(MainWindow), "ProgramContext"), m => Calls(m).Contains("OnUiThreadAsync"));
    }

    [Fact]
    public void TheBandCutAsksForRowsOnlyOfAHorizontalReel()
    {
        // PrepareReelSymbolsAsync's request takes Horizontal from reel.Orientation == ReelOrientation.Horizontal (1: ldc.i4.1).
        var body = Nested(typeof(MainWindow)).Single(t => t.Name.Contains("<PrepareReelSymbolsAsync>")).GetMethod("MoveNext", Members)!;
        var il = body.GetMethodBody()!.GetILAsByteArray()!;
        var at = Enumerable.Range(0, il.Length - 5).Single(i => il[i] is 0x28 or 0x6F && il[i + 4] == 0x0A
            && body.Module.ResolveMethod(BitConverter.ToInt32(il, i + 1)) is { Name: "get_Orientation" });
        Assert.Equal((int)ReelOrientation.Horizontal, il[at + 5] - 0x16);
    }

    [Fact]
    public void APlaySurfaceButtonsMouseGoesThroughTheHandlersThatPressItsOwnInput()
    {
        // BuildButton hands a money slot's press, a plain button's press, release, capture loss and
        // Click, and a toggle's Click to PlayerButtonScope and ToggleButtonScope; a press reaches
        // OnPlayerButtonPressed, which presses the element's own control. What those presses and a
        // toggle's SetControl do on every starter is checked in BoardSetLoadTests.
        var wired = Calls(typeof(MainWindow).GetMethod("BuildButton", Members)!).ToList();
        Assert.Superset(new HashSet<string> { "OnSlotPressed", "OnNoteSlotPressed", "OnPressed", "OnReleased", "OnCaptureLost" }, wired.ToHashSet());
        Assert.Equal(2, wired.Count(name => name == "OnClick"));
        Assert.Contains("PressControl", Calls(typeof(MainWindow).GetMethod("OnPlayerButtonPressed", Members)!));
    }
}
