/*
 * Gives API controllers read-only accessors over the current request's user claims, with missing
 * claims mostly becoming an empty string or an empty Guid. Each property re-reads the claims on
 * every access and caches nothing.
 */
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Shared.Constant;
using Shared.Helper;
using System;
using System.Linq;
using System.Security.Claims;
using static Shared.Constant.UserRolesName;

namespace API.Controllers
{
    [ApiController]
    [EnableCors("appCors")]
    public class BaseController : ControllerBase
    {
        /// <summary>
        /// own user id when login user is Admin, otherwise the parent user id
        /// </summary>
        protected string CurrentUserId_ParentId {
            get {
                // Only the first Role claim is compared to AdminRole. A match returns the user's
                // own id, otherwise the urn:ParentId claim is used, and either falls back to ""
                // when absent.
                return User?.FindFirst(ClaimTypes.Role)?.Value == AdminRole
                    ? User?.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? ""
                    : User?.FindFirst("urn:ParentId")?.Value is { } value
                    ? value
                    : "";
            }
        }
        protected string UserId { get { return User?.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? ""; } }
        protected string UserName { get { return User?.FindFirst(ClaimTypes.Name)?.Value ?? ""; } }
        protected string UserEmail { get { return User?.FindFirst(ClaimTypes.Email)?.Value ?? ""; } }
        /// <summary>
        /// A present urn:TenantId that is not a valid Guid makes Guid.Parse throw a
        /// FormatException.
        /// </summary>
        protected Guid TenantId { get { return User?.FindFirst("urn:TenantId")?.Value is not null ? Guid.Parse(User?.FindFirst("urn:TenantId")?.Value) : Guid.Empty; } }
        protected string Timezone { get { return User.FindFirst("urn:Timezone")?.Value ?? ""; } }
        protected string DateTimeFormat { get { return User.FindFirst("urn:DateTimeFormat")?.Value ?? ""; } }
        /// <summary>
        /// Returns every Role claim value, or an empty array when none exist.
        /// </summary>
        protected string[] Roles { get { return User.Claims.Where(x => x.Type == ClaimTypes.Role).Select(x => x.Value).ToArray(); } }
        /// <summary>
        /// Checks all Role claims, not just the first, using a case-sensitive match against the
        /// sentence-cased admin name.
        /// </summary>
        protected bool IsAdmin { get { return User.Claims.Any(x => x.Type == ClaimTypes.Role && x.Value.Equals(GeneralHelper.ToSentenceCase(RolesName.Admin))); } }
    }
}
