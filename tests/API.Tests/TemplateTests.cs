using System.Net;
using System.Net.Http.Json;

namespace API.Tests;

/// <summary>
/// Shares the "api" collection fixture, so it never runs in parallel with TeamWorkspaceTests.
/// </summary>
[Collection("api")]
public class TemplateTests(ApiFixture api)
{
    /// Adds a template with the given reply types and returns its id.
    public static async Task<long> AddTemplate(HttpClient client, string name, params string[] replies)
    {
        // Workspace 1 and category 1 are fixed, so every template added here lands in the same
        // workspace and category.
        await client.PostAsJsonAsync("/api/Template", new { workspaceId = 1, categoryId = 1, templateType = 1, name, subject = name + " subject", body = $"<p>{name} body</p>", replyTypes = replies.Select(x => new { name = x }) });
        // The id is taken from the first search hit. If a name is contained in another template's
        // name in that category, the wrong id can come back.
        return (await client.GetAsync($"/api/Template/all/1/1?searchTerm={name}").Data()).GetProperty("items")[0].GetProperty("id").GetInt64();
    }

    [Fact]
    public async Task Template_categories()
    {
        var (client, _) = await api.Admin();
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/Template/category", new { workspaceId = 1, name = "Onboarding" })).StatusCode);
        // Category names are unique regardless of case.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/Template/category", new { workspaceId = 1, name = "onboarding" })).StatusCode);
        var id = (await client.GetAsync("/api/Template/category/ddl/1").Data())[0].GetProperty("id").GetInt32();
        await client.PutAsJsonAsync($"/api/Template/category/{id}", new { workspaceId = 1, name = "Welcome" });
        Assert.Equal("Welcome", (await client.GetAsync($"/api/Template/category/{id}").Data()).GetProperty("name").GetString());
        // A deactivated category leaves ddl but stays in "all". There, search matches
        // case-insensitively on part of the name ("wel" finds "Welcome").
        await client.PatchAsync($"/api/Template/category/{id}/1/false", null);
        Assert.Equal(0, (await client.GetAsync("/api/Template/category/ddl/1").Data()).GetArrayLength());
        Assert.Equal(1, (await client.GetAsync("/api/Template/category/all/1?searchTerm=wel").Data()).GetProperty("totalCount").GetInt32());
        await client.DeleteAsJsonAsync("/api/Template/category/1", new[] { id });
        Assert.Equal(0, (await client.GetAsync("/api/Template/category/all/1").Data()).GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task Templates_keep_their_reply_types_on_update()
    {
        var (client, _) = await api.Admin();
        var id = await AddTemplate(client, "Ask", "Yes", "No");
        var replies = (await client.GetAsync("/api/Template/replyTypes/1/1").Data())[0].GetProperty("replyTypes");
        var yes = replies[0].GetProperty("id").GetInt64();
        // A reply type sent with its id is renamed in place. One sent without an id is created,
        // and "No", being left out, is removed.
        var update = new { workspaceId = 1, categoryId = 1, templateType = 1, name = "Ask", subject = "New subject", body = "<p>x</p>", replyTypes = new object[] { new { id = yes, name = "Sure" }, new { name = "Later" } } };
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"/api/Template/{id}", update)).StatusCode);

        var template = await client.GetAsync($"/api/Template/{id}/1/1").Data();
        Assert.Equal("New subject", template.GetProperty("subject").GetString());
        var names = template.GetProperty("replyTypes").EnumerateArray().ToDictionary(x => x.GetProperty("name").GetString()!, x => x.GetProperty("id").GetInt64());
        // Sorting makes the check independent of the order the server returns reply types in.
        Assert.Equal(new[] { "Later", "Sure" }, names.Keys.Order());
        Assert.Equal(yes, names["Sure"]);

        Assert.Single((await client.GetAsync("/api/Template/ddl/1/1?categoryId=1").Data()).EnumerateArray());
        Assert.Equal(0, (await client.GetAsync("/api/Template/ddl/1/1?categoryId=2").Data()).GetArrayLength());
        await client.PatchAsync($"/api/Template/{id}/active/false", null);
        Assert.Equal(0, (await client.GetAsync("/api/Template/ddl/1/1").Data()).GetArrayLength());
        await client.DeleteAsJsonAsync("/api/Template/1", new[] { id });
        Assert.Equal(0, (await client.GetAsync("/api/Template/all/1/1").Data()).GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task Workflow_tree_is_saved_and_replaced()
    {
        var (client, _) = await api.Admin();
        var ask = await AddTemplate(client, "Ask", "Yes", "No");
        var thanks = await AddTemplate(client, "Thanks");
        var replies = (await client.GetAsync($"/api/Template/{ask}/1/1").Data()).GetProperty("replyTypes");
        // Assumes reply types come back in the order they were added, with "Yes" first.
        long yes = replies[0].GetProperty("id").GetInt64(), no = replies[1].GetProperty("id").GetInt64();
        // For `with` to compile, the new root below must be the same anonymous type: same property
        // names, types and order.
        var flow = new { workspaceId = 1, name = "Flow", root = new { templateId = ask, children = new[] { new { templateId = thanks, replyTypeId = yes } } } };
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/Workflow", flow)).StatusCode);
        // Workflow names are unique regardless of case.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/Workflow", flow with { name = "flow" })).StatusCode);

        var id = (await client.GetAsync("/api/Workflow/ddl/1").Data())[0].GetProperty("id").GetInt64();
        var tree = await (await client.GetAsync($"/api/Workflow/{id}")).Json();
        Assert.Equal(yes, tree.GetProperty("root").GetProperty("children")[0].GetProperty("replyTypeId").GetInt64());

        // PUT replaces the whole tree, so the "yes" branch is gone and only the "no" child
        // remains.
        await client.PutAsJsonAsync($"/api/Workflow/{id}", flow with { name = "Flow 2", root = new { templateId = ask, children = new[] { new { templateId = thanks, replyTypeId = no } } } });
        tree = await (await client.GetAsync($"/api/Workflow/{id}")).Json();
        Assert.Equal("Flow 2", tree.GetProperty("name").GetString());
        var child = Assert.Single(tree.GetProperty("root").GetProperty("children").EnumerateArray());
        Assert.Equal(no, child.GetProperty("replyTypeId").GetInt64());

        // Workflows are toggled with PUT, while templates and categories use PATCH.
        await client.PutAsync($"/api/Workflow/{id}/active/false", null);
        Assert.Equal(0, (await client.GetAsync("/api/Workflow/ddl/1").Data()).GetArrayLength());
        Assert.Equal(1, (await client.GetAsync("/api/Workflow/all/1?searchTerm=flow").Data()).GetProperty("totalCount").GetInt32());
        await client.DeleteAsJsonAsync("/api/Workflow/1", new[] { id });
        // A deleted workflow is gone entirely (404), not just hidden from lists.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/Workflow/{id}")).StatusCode);
    }
}
