using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace API.Tests;

[Collection("api")]
public class ContactTests(ApiFixture api)
{
    private static async Task<long> AddContact(HttpClient client, string email, string phone) =>
        (await client.PostAsJsonAsync("/api/contact", new { workspaceId = 1, firstName = "Carl", lastName = email, email, phoneNumber = phone }).Data()).GetInt64();

    [Fact]
    public async Task Groups_take_contacts_in_and_out()
    {
        var (client, _) = await api.Admin();
        var groupId = (await client.PostAsJsonAsync("/api/contact/group", new { workspaceId = 1, name = "VIP" }).Data()).GetInt64();
        // Group names are unique regardless of case.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/contact/group", new { workspaceId = 1, name = "vip" })).StatusCode);
        await client.PostAsJsonAsync("/api/contact/group", new { workspaceId = 1, name = "Empty" });
        var contactId = await AddContact(client, "a@example.com", "1");

        await client.PostAsJsonAsync("/api/contact/add/group", new { groupId, contactIds = new[] { contactId } });
        Assert.Equal("a@example.com", (await client.GetAsync($"/api/contact/group/{groupId}").Data()).GetProperty("contacts")[0].GetProperty("email").GetString());
        // groupWithMembers=true leaves out "Empty", while the plain ddl lists both groups.
        Assert.Single((await client.GetAsync("/api/contact/group/ddl/1?groupWithMembers=true").Data()).EnumerateArray());
        Assert.Equal(2, (await client.GetAsync("/api/contact/group/ddl/1").Data()).GetArrayLength());
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsJsonAsync("/api/contact/remove/group", new { groupId, contactIds = new[] { contactId } })).StatusCode);
        Assert.Equal(0, (await client.GetAsync("/api/contact/group/ddl/1?groupWithMembers=true").Data()).GetArrayLength());

        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"/api/contact/group/{groupId}", new { workspaceId = 1, name = "Gold" })).StatusCode);
        // The route sits under contact but takes the group id and workspace. The next lines check
        // that the group is now inactive.
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsync($"/api/contact/{groupId}/1/active/false", null)).StatusCode);
        var page = await client.GetAsync("/api/contact/group/all/1?searchTerm=gold").Data();
        Assert.False(page.GetProperty("items")[0].GetProperty("isActive").GetBoolean());
        // An empty id list is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsJsonAsync("/api/contact/group/1", Array.Empty<long>())).StatusCode);
        await client.DeleteAsJsonAsync("/api/contact/group/1", new[] { groupId });
        // Only "Empty" remains after the delete.
        Assert.Equal(1, (await client.GetAsync("/api/contact/group/all/1").Data()).GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task Contacts_are_unique_by_email_and_phone()
    {
        var (client, _) = await api.Admin();
        var id = await AddContact(client, "a@example.com", "1");
        var second = await AddContact(client, "b@example.com", "2");
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/contact", new { workspaceId = 1, email = "A@example.com", phoneNumber = "3" })).StatusCode);
        // Phone "2" belongs to the second contact, so the update is refused. The next call,
        // resending the contact's own values, passes, so a contact never clashes with itself.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync($"/api/contact/{id}", new { workspaceId = 1, email = "a@example.com", phoneNumber = "2" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"/api/contact/{id}", new { workspaceId = 1, firstName = "Cara", email = "a@example.com", phoneNumber = "1" })).StatusCode);
        Assert.Equal("Cara", (await client.GetAsync($"/api/contact/{id}/1").Data()).GetProperty("contact").GetProperty("firstName").GetString());

        Assert.Equal(1, (await client.GetAsync("/api/contact/all/1?searchTerm=cara").Data()).GetProperty("totalCount").GetInt32());
        // The inactive contact leaves the ddl but still counts in "all", as the last assert shows.
        await client.PutAsync($"/api/contact/{second}/active/false", null);
        Assert.Single((await client.GetAsync("/api/contact/ddl/1").Data()).EnumerateArray());
        await client.DeleteAsJsonAsync("/api/contact/1", new[] { id });
        Assert.Equal(1, (await client.GetAsync("/api/contact/all/1").Data()).GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task Import_skips_known_emails_and_phones_and_fills_the_group()
    {
        var (client, _) = await api.Admin();
        await AddContact(client, "old@example.com", "1");
        var groupId = (await client.PostAsJsonAsync("/api/contact/group", new { workspaceId = 1, name = "Imported" }).Data()).GetInt64();
        var contacts = new[] { new { email = "old@example.com", phoneNumber = "9" }, new { email = "new@example.com", phoneNumber = "2" }, new { email = "other@example.com", phoneNumber = "1" } };
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/contact/import", new { workspaceId = 1, groupId, contacts })).StatusCode);
        Assert.Equal(2, (await client.GetAsync("/api/contact/all/1").Data()).GetProperty("totalCount").GetInt32());
        var members = (await client.GetAsync($"/api/contact/group/{groupId}").Data()).GetProperty("contacts");
        Assert.Equal("new@example.com", Assert.Single(members.EnumerateArray()).GetProperty("email").GetString());
        // An import with no contacts is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/contact/import", new { workspaceId = 1, groupId, contacts = Array.Empty<object>() })).StatusCode);

        var sample = await client.GetAsync("/api/contact/download/sample");
        // The sample is a zip-based file, so it starts with "PK". It is read from the current
        // directory that the fixture sets.
        Assert.Equal("PK", System.Text.Encoding.ASCII.GetString((await sample.Content.ReadAsByteArrayAsync())[..2]));
    }

    [Fact]
    public async Task Custom_fields_show_in_the_contact_table()
    {
        var (admin, _) = await api.Admin();
        var contactId = await AddContact(admin, "a@example.com", "1");
        // This endpoint reports its result in the body's statusCode rather than the HTTP status.
        Assert.Equal(200, (await (await admin.PostAsJsonAsync("/api/customField/new", new { name = "Company", targetType = 1 })).Json()).GetProperty("statusCode").GetInt32());
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/customField/new", new { name = "company", targetType = 1 })).StatusCode);
        var fieldId = (await admin.GetAsync("/api/customField/all/1").Data())[0].GetProperty("id").GetInt64();
        await admin.PutAsJsonAsync($"/api/customField/update/{fieldId}", new { name = "Employer", targetType = 1, isRequired = true });
        Assert.True((await admin.GetAsync("/api/customField/active/list/1").Data())[0].GetProperty("isRequired").GetBoolean());

        await admin.PostAsJsonAsync("/api/customField/display-fields/1", new[] { new { id = fieldId, isDisplay = true } });
        Assert.True((await admin.GetAsync("/api/customField/display-fields/1").Data())[0].GetProperty("isDisplay").GetBoolean());
        await admin.PostAsJsonAsync($"/api/customField/contact/{contactId}", new { customFieldsInputs = new[] { new { customFieldId = fieldId, value = "Acme" } } });
        await admin.PutAsJsonAsync($"/api/customField/contact/{contactId}", new { customFieldsInputs = new[] { new { customFieldId = fieldId, value = "Initech" } } });
        Assert.Equal("Initech", (await admin.GetAsync($"/api/customField/contact/{contactId}").Data())[0].GetProperty("value").GetString());

        var (member, _, _) = await api.Member(admin);
        // A member whose role can only view contacts still sees the custom field value in the
        // table.
        var row = (await member.GetAsync("/api/contact/table/all/1").Data()).GetProperty("items")[0];
        Assert.Equal("Initech", row.GetProperty("customFields")[0].GetProperty("value").GetString());

        // Deleting the field is refused with 409 while a contact holds a value for it. It succeeds
        // once that contact is deleted.
        Assert.Equal(409, (await (await admin.DeleteAsync($"/api/customField/{fieldId}")).Json()).GetProperty("statusCode").GetInt32());
        await admin.DeleteAsJsonAsync("/api/contact/1", new[] { contactId });
        Assert.Equal(200, (await (await admin.DeleteAsync($"/api/customField/{fieldId}")).Json()).GetProperty("statusCode").GetInt32());
    }

    [Fact]
    public async Task Configuration_lists_by_type()
    {
        var (client, _) = await api.Admin();
        await client.PostAsJsonAsync("/api/configuration", new { type = 1, config = "Sales" });
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/configuration", new { type = 1, config = "sales" })).StatusCode);
        await client.PostAsJsonAsync("/api/configuration", new { type = 2, config = "Sales" });
        await client.PostAsJsonAsync("/api/configuration", new { type = 1, config = "HR" });
        var items = (await client.GetAsync("/api/configuration/all/1?filterBy=2").Data()).GetProperty("items");
        // This relies on filterBy=2 listing Sales before HR.
        long sales = items[0].GetProperty("id").GetInt64(), hr = items[1].GetProperty("id").GetInt64();
        await client.PutAsJsonAsync($"/api/configuration/{hr}", new { type = 1, config = "People" });
        await client.PostAsync($"/api/configuration/{sales}/false/1", null);
        // The deactivated Sales entry leaves the ddl, so only the renamed HR entry remains.
        Assert.Equal("People", Assert.Single((await client.GetAsync("/api/configuration/ddl/1").Data()).EnumerateArray()).GetProperty("config").GetString());

        await client.DeleteAsync($"/api/configuration/{sales}/1");
        await client.DeleteAsJsonAsync("/api/configuration/bulk/1", new[] { hr });
        Assert.Equal(0, (await client.GetAsync("/api/configuration/all/1").Data()).GetProperty("totalCount").GetInt32());
        // The type 2 entry is untouched by the deletes in list 1.
        Assert.Equal(1, (await client.GetAsync("/api/configuration/all/2").Data()).GetProperty("totalCount").GetInt32());
    }
}
