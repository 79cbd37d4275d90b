using Microsoft.Data.Sqlite;

namespace TelviRel.Services;

/// <summary>Камеры, когда-либо стоявшие на станции.</summary>
public sealed class DeviceRegistry : IDisposable
{
    private readonly SqliteConnection _db;

    public DeviceRegistry(string dbPath) => _db = StationDb.Open(dbPath);

    /// <summary>Все камеры с именем и отделом закреплённого сотрудника.</summary>
    public IReadOnlyList<DeviceRecord> ListDevices() => _db.Query("""
        SELECT d.id, d.serial, d.label, d.name, d.first_seen, d.last_seen, e.full_name, e.department_id,
               d.firmware_id, d.employee_id
        FROM devices d LEFT JOIN employees e ON e.id = d.employee_id ORDER BY d.id
        """, r => new DeviceRecord(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
        r.GetString(5), r.NullableString(6), r.NullableLong(7), r.NullableString(8), r.NullableLong(9)));

    /// <summary>Имя камеры; пустое имя его снимает.</summary>
    public void Rename(long id, string name) =>
        _db.Execute("UPDATE devices SET name = $name WHERE id = $id", ("$name", name.Trim()), ("$id", id));

    /// <summary>
    /// Отмечает вставленную камеру: новая заводится с временем первого появления, у известной
    /// обновляются метка, прошивка и время последнего появления.
    /// </summary>
    public DeviceRecord Register(string serial, string label, string? firmwareId)
    {
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        _db.Execute("""
            INSERT INTO devices (serial, label, firmware_id, first_seen, last_seen)
            VALUES ($serial, $label, $firmware, $now, $now)
            ON CONFLICT (serial) DO UPDATE SET label = excluded.label,
                firmware_id = COALESCE(excluded.firmware_id, firmware_id), last_seen = excluded.last_seen
            """, ("$serial", serial), ("$label", label), ("$firmware", firmwareId), ("$now", now));
        return ListDevices().Single(d => d.Serial == serial);
    }

    public void Dispose() => _db.Dispose();
}
