using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace API.Tests;

/// <summary>
/// Tests in the same xUnit collection share one ApiFixture instance and never run in parallel with
/// each other.
/// </summary>
[Collection("api")]
public class TeamWorkspaceTests(ApiFixture api)
{
    [Fact]
    public async Task Me_shows_profile_roles_and_active_workspace()
    {
        var (client, email) = await api.Admin();
        var me = await client.GetAsync("/api/me").Data();
        Assert.Equal(email, me.GetProperty("email").GetString());
        Assert.Equal("Acme", me.GetProperty("organization").GetProperty("name").GetString());
        Assert.Equal("Admin", me.GetProperty("roles")[0].GetProperty("name").GetString());
        Assert.Contains("Ann+Admin", me.GetProperty("photo").GetString());
        Assert.Equal("UTC", me.GetProperty("settings").GetProperty("timezone").GetString());

        // The first workspace created becomes the active one, and PATCH /api/me/{id} switches it.
        var first = await api.Workspace(client, ApiFixture.NewEmail());
        var second = await api.Workspace(client, ApiFixture.NewEmail());
        Assert.Equal(first, (await client.GetAsync("/api/me").Data()).GetProperty("activeWorkspaceId").GetInt64());
        Assert.Equal(HttpStatusCode.OK, (await client.PatchAsync($"/api/me/{second}", null)).StatusCode);
        Assert.Equal(second, (await client.GetAsync("/api/me").Data()).GetProperty("activeWorkspaceId").GetInt64());
    }

    [Fact]
    public async Task Workspace_is_verified_with_the_mailed_code()
    {
        var (client, _) = await api.Admin();
        var email = ApiFixture.NewEmail();
        var id = (await client.PostAsJsonAsync("/api/workspace", new { name = "Ops", email }).Data()).GetProperty("id").GetInt64();
        // An email already used by another workspace is rejected, even though that workspace is
        // not yet verified.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/workspace", new { name = "Other", email })).StatusCode);
        await api.Mail(email, "Workspace Email Confirmation");
        Assert.Equal(HttpStatusCode.OK, (await client.PatchAsync($"/api/workspace/resend-email-verification/{id}", null)).StatusCode);
        // The code is read from the mail sent after the resend, so the resent code must still be
        // the one accepted.
        var code = Regex.Match(await api.Mail(email, "Workspace Email Confirmation", 2), @"\d{6}").Value;

        // Picks a six-digit value that is certain to differ from the real code.
        var wrong = await client.PatchAsJsonAsync($"/api/workspace/verify-email/{id}", new { code = code == "111111" ? "222222" : "111111", name = "Ops" });
        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        // A failed verification leaves the workspace out of the ddl list.
        Assert.Equal(0, (await client.GetAsync("/api/workspace/ddl").Data()).GetArrayLength());
        Assert.Equal(HttpStatusCode.OK, (await client.PatchAsJsonAsync($"/api/workspace/verify-email/{id}", new { code, name = "Ops" })).StatusCode);
        Assert.Equal("Ops", (await client.GetAsync("/api/workspace/ddl").Data())[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task Workspace_update_deactivate_and_delete()
    {
        var (client, _) = await api.Admin();
        var first = await api.Workspace(client, ApiFixture.NewEmail());
        var second = await api.Workspace(client, ApiFixture.NewEmail());
        var email = ApiFixture.NewEmail();
        // Changing a workspace's email sends a new confirmation code and takes the workspace out
        // of ddl until it is verified again. After this, ddl holds one workspace while "all" still
        // counts both.
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"/api/workspace/{second}", new { name = "Renamed", email })).StatusCode);
        Assert.Matches(@"\d{6}", await api.Mail(email, "Workspace Email Confirmation"));
        Assert.Single((await client.GetAsync("/api/workspace/ddl").Data()).EnumerateArray());
        // An empty searchTerm applies no filter.
        Assert.Equal(2, (await client.GetAsync("/api/workspace/all?searchTerm=").Data()).GetProperty("totalCount").GetInt32());

        // Deactivating the active workspace also clears activeWorkspaceId to null.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"/api/workspace/{first}/false", null)).StatusCode);
        Assert.Equal(0, (await client.GetAsync("/api/workspace/ddl").Data()).GetArrayLength());
        Assert.Equal(JsonValueKind.Null, (await client.GetAsync("/api/me").Data()).GetProperty("activeWorkspaceId").ValueKind);
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/api/workspace/{first}")).StatusCode);
        Assert.Equal(1, (await client.GetAsync("/api/workspace/all").Data()).GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task Invited_member_sets_password_and_joins_workspaces()
    {
        var (admin, adminEmail) = await api.Admin();
        var workspace = await api.Workspace(admin, ApiFixture.NewEmail());
        // Inviting an email that already belongs to a user is refused.
        var invite = await admin.PostAsJsonAsync("/api/team", new { firstName = "X", email = adminEmail, roleId = "none" });
        Assert.Equal(HttpStatusCode.BadRequest, invite.StatusCode);

        var (member, memberId, memberEmail) = await api.Member(admin);
        var adminId = (await admin.GetAsync("/api/me").Data()).GetProperty("id").GetString();
        var token = member.DefaultRequestHeaders.Authorization!.Parameter;
        // A member's token carries urn:ParentId set to the inviting admin's id. Creating an
        // organization is refused with 403 rather than 400.
        Assert.Contains(new JwtSecurityTokenHandler().ReadJwtToken(token).Claims, x => x.Type == "urn:ParentId" && x.Value == adminId);
        Assert.Equal(HttpStatusCode.Forbidden, (await member.PostAsJsonAsync("/api/organization", new { name = "X" })).StatusCode);

        await admin.PostAsJsonAsync($"/api/workspace/{workspace}/add/members", new { membersId = new[] { memberId } });
        // Both the welcome and the removal mail must mention "Sales".
        Assert.Contains("Sales", await api.Mail(memberEmail, "Welcome to the Workspace"));
        Assert.Equal(workspace, (await member.GetAsync("/api/workspace/ddl").Data())[0].GetProperty("id").GetInt64());
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/workspace/{workspace}/remove/{memberId}")).StatusCode);
        Assert.Contains("Sales", await api.Mail(memberEmail, "Removal from Workspace"));
        Assert.Equal(0, (await member.GetAsync("/api/workspace/ddl").Data()).GetArrayLength());
    }

    [Fact]
    public async Task Team_list_update_status_resend_and_delete()
    {
        var (admin, _) = await api.Admin();
        var (_, memberId, memberEmail) = await api.Member(admin);
        var email = ApiFixture.NewEmail();
        var roleId = (await admin.GetAsync("/api/roles/ddl").Data())[0].GetProperty("id").GetString();
        await admin.PostAsJsonAsync("/api/team", new { firstName = "Pat", lastName = "Pending", email, roleId });
        // status=3 lists only the pending invite. Toggling a pending invite's status is a
        // BadRequest.
        var pendingId = (await admin.GetAsync("/api/team?status=3").Data()).GetProperty("items")[0].GetProperty("id").GetString();
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"/api/team/{pendingId}/true", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"/api/team/resend-invite?email={email}", null)).StatusCode);
        Assert.Equal(memberEmail, ApiFixture.Link(await api.Mail(email, "Email Confirmation", 2), "role"));

        // The count is 2 after one member and one pending invite have been added.
        Assert.Equal(2, (await admin.GetAsync("/api/team/ddl").Data()).GetArrayLength());
        Assert.Equal(1, (await admin.GetAsync("/api/team?searchTerm=pending").Data()).GetProperty("totalCount").GetInt32());
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync($"/api/team/{memberId}", new { firstName = "Rob", lastName = "Lee", roleId })).StatusCode);
        var member = (await admin.GetAsync("/api/team?searchTerm=rob").Data()).GetProperty("items")[0];
        Assert.Equal(roleId, member.GetProperty("roleId").GetString());
        // The new role only shows up in a token issued by a fresh login. The claim type is matched
        // by suffix so that both short and URI role claim names pass.
        var claims = new JwtSecurityTokenHandler().ReadJwtToken((await api.Login(memberEmail, "Passw0rd!")).GetProperty("data").GetProperty("accessToken").GetString()).Claims;
        Assert.Contains(claims, x => x.Type.EndsWith("role") && x.Value == "AdminStaff");
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"/api/team/{memberId}/false", null)).StatusCode);
        // Deactivation blocks login with a message containing "Inactive".
        Assert.Contains("Inactive", (await api.Login(memberEmail, "Passw0rd!")).GetProperty("message").GetString());

        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/team/{pendingId}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsJsonAsync("/api/team/bulk", new[] { memberId })).StatusCode);
        Assert.Equal(0, (await admin.GetAsync("/api/team/ddl").Data()).GetArrayLength());
    }

    [Fact]
    public async Task Team_members_of_another_tenant_are_not_found()
    {
        var (admin, _) = await api.Admin();
        var (_, memberId, memberEmail) = await api.Member(admin);
        var (other, _) = await api.Admin();
        // Every write to another tenant's member returns BadRequest. Afterwards, the member is
        // unchanged and can still log in as far as the two-step check.
        Assert.Equal(HttpStatusCode.BadRequest, (await other.PutAsJsonAsync($"/api/team/{memberId}", new { firstName = "Eve", lastName = "X", roleId = "x" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await other.PostAsync($"/api/team/{memberId}/false", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await other.DeleteAsync($"/api/team/{memberId}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await other.DeleteAsJsonAsync("/api/team/bulk", new[] { memberId })).StatusCode);
        Assert.Equal("Bob", (await admin.GetAsync("/api/team").Data()).GetProperty("items")[0].GetProperty("firstName").GetString());
        Assert.True((await api.Login(memberEmail, "Passw0rd!")).TryGetProperty("twostepAuthRequired", out _));
    }
}
