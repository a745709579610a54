/*
 * Builds UIDocuments with known elements, calls UiTreeReport.Build with a screen size and an
 * element cap, and checks the returned elements, their JSON report and the JSON of private
 * elements' boxes. Each test destroys its GameObjects once the report is built.
 */
using System.Linq;
using Lib.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Chordzy.Unity.Tests;

public class UiTreeReportTests
{
    [Fact]
    public void ReportsVisibleElementsWithBoxesAndRedactsCredentials()
    {
        var host = new GameObject("login");
        var document = host.AddComponent<UIDocument>();
        var root = document.rootVisualElement;
        root.Add(new Label("Welcome back") { name = "title", style = { color = new Color(1f, 0f, 0f), fontSize = 20f } });
        root.Add(new Label("Welcome, stranger...") { name = "welcomeLbl" });
        var password = new TextField { name = "password", isPasswordField = true, value = "hunter22" };
        root.Add(password);
        root.Add(new Button { name = "login", text = "Log in" });
        root.Add(new Label("gone") { style = { display = DisplayStyle.None } });
        var list = new ScrollView { name = "list", style = { height = 48f } };
        for (int i = 0; i < 5; i++) list.Add(new Label("row " + i));
        root.Add(list);
        root.Add(new VisualElement { name = "painted", style = { backgroundColor = new Color(0f, 0f, 1f, 0.5f), height = 10f } });

        // Reports for a 640×360 screen with a cap of 100 elements. The hidden label is left out,
        // and only the first two rows of the scroll view are listed.
        var elements = UiTreeReport.Build(new Vector2(640, 360), 100);
        Object.Destroy(host);

        Assert.Equal(["Welcome back", "Welcome, stranger...", null, null, "Log in", "row 0", "row 1", null],
            elements.Select(e => e.Text));
        var title = elements[0];
        // Colors are reported as #RRGGBBAA, so pure red is #FF0000FF.
        Assert.Equal(("Label", "title", "login", new Rect(0, 0, 640, 12), 10f, "#FF0000FF"), (title.Type, title.Name, title.Doc, title.Box, title.FontSize, title.Color));
        var field = elements.Where(e => e.Private).ToList();
        // The password field and its inner text input are both marked private and have no text.
        Assert.Equal(["password", "unity-text-input"], field.Select(e => e.Name));
        Assert.Equal(new Rect(0, 24, 640, 12), field[0].Box);
        Assert.Equal(("Button", new Rect(0, 36, 640, 12)), (elements[4].Type, elements[4].Box));
        Assert.Equal(new Rect(0, 60, 640, 12), elements[6].Box);
        // Blue at half alpha gives 0.5 × 255 = 127.5, written as 80 hex (128).
        Assert.Equal(("VisualElement", "#0000FF80"), (elements[7].Type, elements[7].Background));

        var json = UiTreeReport.ReportJson(new Vector2(640, 360), elements);
        // The password value never reaches the JSON; a redacted flag marks where it was.
        Assert.DoesNotContain("hunter22", json);
        Assert.Contains("\"redacted\":true", json);
        Assert.StartsWith("{\"width\":640,\"height\":360,", json);
        // Id 7 and frame 3 are echoed back with padding 2, one box for each private element; both
        // share the field's box.
        var geometry = UiTreeReport.PrivateGeometryJson(new Vector2(640, 360), elements, 7, 3);
        Assert.Equal("{\"id\":7,\"frame\":3,\"width\":640,\"height\":360,\"padding\":2,\"boxes\":[{\"x\":0,\"y\":24,\"w\":640,\"h\":12},{\"x\":0,\"y\":24,\"w\":640,\"h\":12}]}", geometry);
    }

    [Fact]
    public void GreetingWithANameIsPrivateAndOnlyTheAskedDocumentIsWalked()
    {
        var first = new GameObject("card").AddComponent<UIDocument>();
        first.rootVisualElement.Add(new Label("Welcome, Ann") { name = "welcomeLbl" });
        var second = new GameObject("menu").AddComponent<UIDocument>();
        second.rootVisualElement.Add(new Label("Menu"));
        var hidden = new GameObject("hidden").AddComponent<UIDocument>();
        hidden.rootVisualElement.Add(new Label("not shown"));
        hidden.gameObject.SetActive(false);

        // Called three times: all documents, only the document whose GameObject is named "menu",
        // and capped at one element.
        var all = UiTreeReport.Build(new Vector2(1280, 720), 100);
        var menu = UiTreeReport.Build(new Vector2(1280, 720), 100, "menu");
        var capped = UiTreeReport.Build(new Vector2(1280, 720), 1);
        foreach (var d in new[] { first, second, hidden }) Object.Destroy(d.gameObject);

        var greeting = Assert.Single(all, e => e.Name == "welcomeLbl");
        // A greeting that contains a name is private and its text is dropped, unlike "Welcome,
        // stranger..." in the first test.
        Assert.True(greeting.Private);
        Assert.Null(greeting.Text);
        // The inactive document is not walked.
        Assert.DoesNotContain(all, e => e.Text == "not shown");
        Assert.Equal(["Menu"], menu.Select(e => e.Text));
        Assert.Single(capped);
    }
}
