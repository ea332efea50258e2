/*
 * Reads and writes categories through the shared context and passes the device id given at
 * construction to each new or changed row. Delete only sets the deleted flag and calls Touch, so
 * the row stays in the table.
 */
using Microsoft.EntityFrameworkCore;
using GarteRio.Core;
using GarteRio.Data;

namespace GarteRio.Services;

public class CategoryService
{
    private readonly GarteRioContext _ctx;
    private readonly string _deviceId;

    public CategoryService(GarteRioContext ctx, string deviceId = "local") { _ctx = ctx; _deviceId = deviceId; }

    public List<Category> All() => _ctx.Categories.OrderBy(c => c.Name).ToList();

    public Category Add(string name, string? nameAr = null, string? desc = null)
    {
        // Name must not be null, because Trim is called on it. The Arabic name is trimmed only
        // when given, and the description is stored as passed.
        var c = new Category { Name = name.Trim(), NameAr = nameAr?.Trim(), Description = desc, DeviceId = _deviceId };
        _ctx.Categories.Add(c);
        _ctx.SaveChanges();
        return c;
    }

    public void Update(Category c)
    {
        c.Touch(_deviceId);
        _ctx.SaveChanges();
    }

    public void Delete(Category c)
    {
        c.IsDeleted = true;
        c.Touch(_deviceId);
        _ctx.SaveChanges();
    }
}
