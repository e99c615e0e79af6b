using DataAccess;
using Infrastructure.Services.Contract;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Db.Contacts;
using Models.VM;
using Shared.Helper;

namespace Infrastructure.Services.Implementation
{
    /// <summary>
    /// Most reads and bulk changes are scoped by tenant and workspace through Groups and Contacts.
    /// Lookups and updates by id check only the tenant.
    /// </summary>
    public class ContactService(AppDbContext db) : IContactService
    {
        private IQueryable<ContactGroup> Groups(Guid tenantId, long workspaceId) => db.ContactGroups.Where(x => x.TenantId == tenantId && x.WorkspaceId == workspaceId);

        /// <summary>
        /// An empty or whitespace search term returns the scoped query unfiltered. Name and email
        /// match case-insensitively, while the phone number is matched exactly as typed.
        /// </summary>
        private IQueryable<Contact> Contacts(Guid tenantId, long workspaceId, string? searchTerm = null)
        {
            var query = db.Contacts.Where(x => x.TenantId == tenantId && x.WorkspaceId == workspaceId);
            if (string.IsNullOrWhiteSpace(searchTerm)) return query;
            var term = searchTerm.ToLower();
            // First and last name are joined with one space, so the term "a b" matches a contact
            // whose first name ends in "a" and whose last name starts with "b".
            return query.Where(x => (x.FirstName + " " + x.LastName).ToLower().Contains(term) || x.Email!.ToLower().Contains(term) || x.PhoneNumber!.Contains(term));
        }

        /// <summary>
        /// Every contact response uses this shape. CreatedAt is rendered in the caller's timezone
        /// and date format.
        /// </summary>
        private static object ToItem(Contact x, string timezone, string dateTimeFormat) =>
            new { x.Id, x.WorkspaceId, x.FirstName, x.LastName, x.Email, x.PhoneNumber, x.IsActive, CreatedAt = DateFormatter.Format(x.CreatedAt, timezone, dateTimeFormat) };

        /// <summary>
        /// A change count is never negative, so this returns true whenever saving completes, even
        /// when no rows changed. Failures arrive as exceptions, not as false.
        /// </summary>
        private async Task<bool> Save() => await db.SaveChangesAsync() >= 0;

        public Task<PagedResult<object>> GetAllGroup(Guid tenantId, long workspaceId, SearchPage page, string timezone, string dateTimeFormat)
        {
            var query = Groups(tenantId, workspaceId).Include(x => x.Contacts).AsQueryable();
            if (!string.IsNullOrWhiteSpace(page.SearchTerm)) query = query.Where(x => x.Name.ToLower().Contains(page.SearchTerm.ToLower()));
            return query.ToPagedAsync(page, x => (object)new { x.Id, x.Name, x.IsActive, ContactCount = x.Contacts.Count, CreatedAt = DateFormatter.Format(x.CreatedAt, timezone, dateTimeFormat) });
        }

        public async Task<object?> GetGroupById(Guid tenantId, long id) =>
            await db.ContactGroups.Where(x => x.TenantId == tenantId && x.Id == id)
                .Select(x => new { x.Id, x.WorkspaceId, x.Name, x.IsActive, Contacts = x.Contacts.Select(c => new { c.Id, c.FirstName, c.LastName, c.Email }) })
                .FirstOrDefaultAsync();

        /// <summary>
        /// Pass the group's own id when renaming so the group is not reported as its own duplicate.
        /// Names are compared trimmed and case-insensitively, so "Sales " and "sales" collide. A
        /// duplicate is signalled by throwing.
        /// </summary>
        public void CheckDuplicateGroupName(Guid tenantId, long workspaceId, string name, long id = 0)
        {
            if (Groups(tenantId, workspaceId).Any(x => x.Id != id && x.Name.ToLower() == name.Trim().ToLower()))
                throw new Exception("Group name already exists");
        }

        public async Task<long> AddGroup(Guid tenantId, ContactGroupVM vm)
        {
            var group = new ContactGroup { TenantId = tenantId, WorkspaceId = vm.WorkspaceId, Name = vm.Name.Trim() };
            db.ContactGroups.Add(group);
            await db.SaveChangesAsync();
            // The id is read after saving because the database assigns it on insert.
            return group.Id;
        }

        public async Task<bool> UpdateContactGroup(Guid tenantId, long id, ContactGroupVM vm)
        {
            var group = await db.ContactGroups.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id);
            if (group is null) return false;
            // Only the name changes. The group keeps its workspace.
            group.Name = vm.Name.Trim();
            return await Save();
        }

        /// <summary>
        /// Ids outside this tenant and workspace are silently ignored. An empty list deletes
        /// nothing and still returns true.
        /// </summary>
        public async Task<bool> DeleteGroup(Guid tenantId, long workspaceId, List<long> ids)
        {
            db.ContactGroups.RemoveRange(await Groups(tenantId, workspaceId).Where(x => ids.Contains(x.Id)).ToListAsync());
            return await Save();
        }

        public async Task<List<object>> GetAllGroupDDL(Guid tenantId, long workspaceId, bool groupWithMembers) =>
            await Groups(tenantId, workspaceId).Where(x => x.IsActive && (!groupWithMembers || x.Contacts.Any()))
                .OrderBy(x => x.Name).Select(x => (object)new { x.Id, x.Name }).ToListAsync();

        public async Task<bool> AddContactsInGroup(Guid tenantId, GroupContactDetailVM vm)
        {
            // Contacts are included so that the new members are added to the loaded collection.
            var group = await db.ContactGroups.Include(x => x.Contacts).FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == vm.GroupId);
            if (group is null) return false;
            // Candidates are limited to the group's workspace and to contacts not already in the
            // group. Repeated or unknown ids therefore create no extra links.
            group.Contacts.AddRange(await db.Contacts.Where(x => x.WorkspaceId == group.WorkspaceId && vm.ContactIds.Contains(x.Id) && !x.Groups.Contains(group)).ToListAsync());
            return await Save();
        }

        public async Task<bool> DeleteContactFromGroup(Guid tenantId, GroupContactDetailVM vm)
        {
            var group = await db.ContactGroups.Include(x => x.Contacts).FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == vm.GroupId);
            if (group is null) return false;
            // This removes the contacts from this group only. The contact rows themselves stay.
            group.Contacts.RemoveAll(x => vm.ContactIds.Contains(x.Id));
            return await Save();
        }

        public async Task<bool> GroupMarkActive(Guid tenantId, long workspaceId, long groupId, bool isActive) =>
            await Groups(tenantId, workspaceId).Where(x => x.Id == groupId).ExecuteUpdateAsync(s => s.SetProperty(x => x.IsActive, isActive)) > 0;

        public Task<PagedResult<object>> GetAllContact(Guid tenantId, long workspaceId, SearchPage page, string timezone, string dateTimeFormat) =>
            Contacts(tenantId, workspaceId, page.SearchTerm).ToPagedAsync(page, x => ToItem(x, timezone, dateTimeFormat));

        /// <summary>
        /// Every contact on the page gets every active, displayed field of the owner with
        /// TargetType 1, ordered by field id so the columns line up across rows.
        /// </summary>
        public async Task<PagedResult<object>> GetAllContactWithCustomField(Guid tenantId, string ownerId, long workspaceId, SearchPage page, string timezone, string dateTimeFormat)
        {
            // The page is fetched as entities so the contact ids are known before values are
            // looked up.
            var result = await Contacts(tenantId, workspaceId, page.SearchTerm).ToPagedAsync(page, x => x);
            var fields = await db.CustomFields.Where(x => x.UserId == ownerId && x.TargetType == 1 && x.IsActive && x.IsDisplay).OrderBy(x => x.Id).ToListAsync();
            var fieldIds = fields.Select(x => x.Id).ToList();
            var contactIds = result.Items.Select(x => x.Id).ToList();
            // Values are loaded only for the fields and contacts on this page, not for all
            // contacts.
            var values = await db.CustomFieldValues.Where(x => fieldIds.Contains(x.CustomFieldId) && contactIds.Contains(x.TargetId)).ToListAsync();
            return new PagedResult<object>
            {
                TotalCount = result.TotalCount,
                Items = result.Items.Select(c => (object)new
                {
                    Contact = ToItem(c, timezone, dateTimeFormat),
                    CustomFields = fields.Select(f => new { f.Id, f.Name, values.FirstOrDefault(v => v.CustomFieldId == f.Id && v.TargetId == c.Id)?.Value })
                }).ToList()
            };
        }

        public async Task<object?> GetContactById(Guid tenantId, long id, long workspaceId, string timezone, string dateTimeFormat)
        {
            // Groups are included so the detail can list the contact's memberships.
            var contact = await Contacts(tenantId, workspaceId).Include(x => x.Groups).FirstOrDefaultAsync(x => x.Id == id);
            return contact is null ? null : new { Contact = ToItem(contact, timezone, dateTimeFormat), Groups = contact.Groups.Select(x => new { x.Id, x.Name }) };
        }

        /// <summary>
        /// Email is compared trimmed and case-insensitively, and the phone is compared trimmed but
        /// exactly. Blank values are not checked, so many contacts may share an empty phone. Email
        /// is checked first.
        /// </summary>
        public void CheckDuplicateContact(Guid tenantId, long workspaceId, string email, string phoneNumber, long id = 0)
        {
            var others = Contacts(tenantId, workspaceId).Where(x => x.Id != id);
            if (!string.IsNullOrWhiteSpace(email) && others.Any(x => x.Email!.ToLower() == email.Trim().ToLower()))
                throw new Exception("A contact with this email already exists");
            if (!string.IsNullOrWhiteSpace(phoneNumber) && others.Any(x => x.PhoneNumber == phoneNumber.Trim()))
                throw new Exception("A contact with this phone number already exists");
        }

        /// <summary>
        /// Names are stored as given, while email and phone are trimmed. Both must be non-null, or
        /// Trim throws.
        /// </summary>
        private static void Fill(Contact contact, ContactVM vm)
        {
            contact.FirstName = vm.FirstName;
            contact.LastName = vm.LastName;
            contact.Email = vm.Email.Trim();
            contact.PhoneNumber = vm.PhoneNumber.Trim();
        }

        public async Task<long> AddContact(Guid tenantId, ContactVM vm)
        {
            var contact = new Contact { TenantId = tenantId, WorkspaceId = vm.WorkspaceId };
            Fill(contact, vm);
            db.Contacts.Add(contact);
            await db.SaveChangesAsync();
            return contact.Id;
        }

        public async Task<bool> UpdateContact(Guid tenantId, long id, ContactVM vm)
        {
            var contact = await db.Contacts.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id);
            if (contact is null) return false;
            Fill(contact, vm);
            return await Save();
        }

        public async Task<bool> DeleteContact(Guid tenantId, long workspaceId, List<long> ids)
        {
            var contacts = await Contacts(tenantId, workspaceId).Where(x => ids.Contains(x.Id)).ToListAsync();
            var contactIds = contacts.Select(x => x.Id).ToList();
            // Values are matched on TargetId together with TargetType 1, so values of other target
            // types with the same id are kept. They are removed in the same save as the contacts.
            db.CustomFieldValues.RemoveRange(db.CustomFieldValues.Where(x => contactIds.Contains(x.TargetId) && db.CustomFields.Any(f => f.Id == x.CustomFieldId && f.TargetType == 1)));
            db.Contacts.RemoveRange(contacts);
            return await Save();
        }

        public async Task<bool> MarkActive(Guid tenantId, long id, bool isActive) =>
            await db.Contacts.Where(x => x.TenantId == tenantId && x.Id == id).ExecuteUpdateAsync(s => s.SetProperty(x => x.IsActive, isActive)) > 0;

        public async Task<List<object>> GetAllContactLookup(Guid tenantId, long workspaceId) =>
            await Contacts(tenantId, workspaceId).Where(x => x.IsActive).OrderBy(x => x.FirstName)
                .Select(x => (object)new { x.Id, Name = x.FirstName + " " + x.LastName, x.Email }).ToListAsync();

        /// <summary>
        /// Rows with a blank email are skipped. A row is also skipped when its email
        /// (case-insensitive) or non-empty phone already exists in the workspace or appeared
        /// earlier in the same batch. A missing or unknown group still imports the contacts,
        /// without any membership. Everything is saved once at the end.
        /// </summary>
        public async Task<bool> Import(Guid tenantId, string userId, ContactImportDetailsVM vm)
        {
            var known = await Contacts(tenantId, vm.WorkspaceId).Select(x => new { x.Email, x.PhoneNumber }).ToListAsync();
            var emails = known.Select(x => x.Email!.ToLower()).ToHashSet();
            // Empty phones are left out of the set, so a blank phone never blocks a row.
            var phones = known.Select(x => x.PhoneNumber).Where(x => !string.IsNullOrEmpty(x)).ToHashSet();
            var group = await Groups(tenantId, vm.WorkspaceId).Include(x => x.Contacts).FirstOrDefaultAsync(x => x.Id == vm.GroupId);
            foreach (var item in vm.Contacts)
            {
                if (string.IsNullOrWhiteSpace(item.Email)) continue;
                string email = item.Email.Trim().ToLower(), phone = item.PhoneNumber.Trim();
                if (emails.Contains(email) || phone != "" && phones.Contains(phone)) continue;
                emails.Add(email);
                // An empty phone is added too, but it is never looked up because the check above
                // requires a non-empty phone.
                phones.Add(phone);
                var contact = new Contact { TenantId = tenantId, WorkspaceId = vm.WorkspaceId };
                // The stored email keeps its original case. Only the lookup set holds the
                // lowercased form.
                Fill(contact, item);
                db.Contacts.Add(contact);
                group?.Contacts.Add(contact);
            }
            return await Save();
        }
    }
}
