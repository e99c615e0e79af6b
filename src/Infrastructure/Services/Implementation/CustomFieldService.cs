using DataAccess;
using Infrastructure.Services.Contract;
using Microsoft.EntityFrameworkCore;
using Models.Db.Contacts;
using Models.Dto.CustomField;
using Models.VM;

namespace Infrastructure.Services.Implementation
{
    public class CustomFieldService(AppDbContext db) : ICustomFieldService
    {
        private IQueryable<CustomField> Fields(string ownerId, int targetType) => db.CustomFields.Where(x => x.UserId == ownerId && x.TargetType == targetType);

        private async Task<bool> Save() => await db.SaveChangesAsync() >= 0;

        public async Task<List<object>> GetCustomFieldForTableDisplayField(string ownerId, int targetType) =>
            await Fields(ownerId, targetType).Where(x => x.IsActive).OrderBy(x => x.Id).Select(x => (object)new { x.Id, x.Name, x.IsDisplay }).ToListAsync();

        public async Task<bool> AddDisplayFieldsCustomFields(string ownerId, int targetType, CustomFieldTableDisplayFieldsDto[] dto)
        {
            foreach (var field in await Fields(ownerId, targetType).ToListAsync())
                field.IsDisplay = dto.FirstOrDefault(x => x.Id == field.Id)?.IsDisplay ?? field.IsDisplay;
            return await Save();
        }

        public async Task<List<object>> GetAllContactFieldWithValues(long contactId)
        {
            var tenantId = await db.Contacts.Where(x => x.Id == contactId).Select(x => x.TenantId).FirstOrDefaultAsync();
            var owners = db.Users.Where(x => x.TenantId == tenantId && x.ParentId == null).Select(x => x.Id);
            return await db.CustomFields.Where(x => owners.Contains(x.UserId) && x.TargetType == 1 && x.IsActive).OrderBy(x => x.Id)
                .Select(x => (object)new
                {
                    x.Id,
                    x.Name,
                    x.IsRequired,
                    db.CustomFieldValues.FirstOrDefault(v => v.CustomFieldId == x.Id && v.TargetId == contactId)!.Value
                }).ToListAsync();
        }

        public async Task<bool> AddCustomFieldInputsForContact(List<CustomFieldInputVM> inputs, long contactId)
        {
            var values = await db.CustomFieldValues.Where(x => x.TargetId == contactId).ToListAsync();
            foreach (var input in inputs)
            {
                var value = values.FirstOrDefault(x => x.CustomFieldId == input.CustomFieldId);
                if (value is null) db.CustomFieldValues.Add(value = new CustomFieldValue { CustomFieldId = input.CustomFieldId, TargetId = contactId });
                value.Value = input.Value;
            }
            return await Save();
        }

        public Task<bool> UpdateCustomFieldInputsForContact(List<CustomFieldInputVM> inputs, long contactId) => AddCustomFieldInputsForContact(inputs, contactId);

        public async Task<List<object>> GetAll(string ownerId, int targetType) =>
            await Fields(ownerId, targetType).Where(x => x.IsActive).OrderBy(x => x.Id).Select(x => (object)new { x.Id, x.Name, x.IsRequired }).ToListAsync();

        public void CheckDuplicate(string name, int targetType, string ownerId, long id = 0)
        {
            if (Fields(ownerId, targetType).Any(x => x.Id != id && x.Name.ToLower() == name.Trim().ToLower()))
                throw new Exception("A custom field with this name already exists");
        }

        public async Task<bool> Add(CustomFieldVM vm, string ownerId)
        {
            db.CustomFields.Add(new CustomField { UserId = ownerId, Name = vm.Name.Trim(), TargetType = vm.TargetType, IsRequired = vm.IsRequired });
            return await Save();
        }

        public async Task<bool> Update(string name, bool isRequired, long id, string ownerId) =>
            await db.CustomFields.Where(x => x.Id == id && x.UserId == ownerId)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.Name, name.Trim()).SetProperty(x => x.IsRequired, isRequired)) > 0;

        public async Task<bool> Delete(long id, string ownerId, bool forcefully)
        {
            var field = await db.CustomFields.FirstOrDefaultAsync(x => x.Id == id && x.UserId == ownerId);
            if (field is null) return false;
            var values = db.CustomFieldValues.Where(x => x.CustomFieldId == id);
            if (!forcefully && await values.AnyAsync())
                throw new Exception("This custom field has values. Delete it forcefully to remove the values too.");
            await values.ExecuteDeleteAsync();
            db.CustomFields.Remove(field);
            return await Save();
        }

        public async Task<List<object>> GetAllForListing(string ownerId, int targetType) =>
            await Fields(ownerId, targetType).OrderBy(x => x.Id).Select(x => (object)new { x.Id, x.Name, x.TargetType, x.IsRequired, x.IsActive, x.IsDisplay }).ToListAsync();

        public async Task<bool> MakeActive(CustomFieldActiveVM vm, string ownerId) =>
            await db.CustomFields.Where(x => x.Id == vm.Id && x.UserId == ownerId).ExecuteUpdateAsync(s => s.SetProperty(x => x.IsActive, vm.IsActive)) > 0;
    }
}
