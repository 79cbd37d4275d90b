namespace TelviRel.Services;

public sealed record Department(long Id, string Name, long? ParentId);

public sealed record Employee(long Id, string FullName, string PersonnelNo, string Phone, bool Active, long? DepartmentId);

/// <summary>Сотрудники и отделы, за которыми закрепляются камеры.</summary>
public sealed class StaffDirectory(string dbPath)
{
    /// <summary>
    /// Column order must match the ordinal indexes in Read; change both together.
    /// </summary>
    private const string EmployeeColumns = "id, full_name, personnel_no, phone, active, department_id";

    public IReadOnlyList<Department> Departments()
    {
        using var db = StationDb.Open(dbPath);
        return db.Query("SELECT id, name, parent_id FROM departments ORDER BY name, id",
            r => new Department(r.GetInt64(0), r.GetString(1), r.NullableLong(2)));
    }

    /// <summary>Путь отдела от верхнего вниз («Управление / Отдел»); без отдела — пустая строка.</summary>
    public string DepartmentPath(long? id)
    {
        if (id is null) return "";
        // Loads every department on each call, so a chain of parents costs one query however long
        // it is.
        var byId = Departments().ToDictionary(d => d.Id);
        var names = new List<string>();
        // The depth limit stops a loop in the parent links from hanging the caller.
        for (long? next = id; next is { } key && byId.TryGetValue(key, out var department) && names.Count < 32; next = department.ParentId)
            names.Insert(0, department.Name);
        // For a department whose parent is not found, the path starts at the last one that was
        // found.
        return string.Join(" / ", names);
    }

    public IReadOnlyList<Employee> Employees(bool onlyActive)
    {
        using var db = StationDb.Open(dbPath);
        // $only is bound as a bool: when false, NOT 0 is true and every row passes; when true,
        // only active = 1 passes.
        return db.Query($"SELECT {EmployeeColumns} FROM employees WHERE active = 1 OR NOT $only ORDER BY full_name, id",
            Read, ("$only", onlyActive));
    }

    public Employee? FindByPersonnelNo(string no)
    {
        using var db = StationDb.Open(dbPath);
        // personnel_no is UNIQUE, so there is at most one match. Only the searched value is
        // trimmed, so the stored value must match it exactly.
        return db.Query($"SELECT {EmployeeColumns} FROM employees WHERE personnel_no = $no", Read, ("$no", no.Trim()))
            .FirstOrDefault();
    }

    public long AddEmployee(string name, string no, string phone)
    {
        using var db = StationDb.Open(dbPath);
        // active takes its default of 1 and department_id stays NULL. A duplicate personnel_no
        // breaks the UNIQUE constraint and the insert throws.
        return (long)db.Scalar("INSERT INTO employees (full_name, personnel_no, phone) VALUES ($name, $no, $phone) RETURNING id",
            ("$name", name), ("$no", no), ("$phone", phone))!;
    }

    public void UpdateEmployee(Employee employee)
    {
        using var db = StationDb.Open(dbPath);
        db.Execute("""
            UPDATE employees SET full_name = $name, personnel_no = $no, phone = $phone, active = $active,
                department_id = $department WHERE id = $id
            """, ("$name", employee.FullName), ("$no", employee.PersonnelNo), ("$phone", employee.Phone),
            ("$active", employee.Active), ("$department", employee.DepartmentId), ("$id", employee.Id));
    }

    /// <summary>
    /// Снимает с сотрудника камеры и удаляет его. Сотрудник, на которого записаны файлы архива,
    /// остаётся неактивным, чтобы архив по-прежнему его называл.
    /// </summary>
    public void DeleteEmployee(long id)
    {
        using var db = StationDb.Open(dbPath);
        // Devices are unlinked and the row is deactivated first, so when the DELETE is skipped
        // because archive rows still name the employee, what remains is an inactive row with no
        // cameras.
        db.Execute("""
            UPDATE devices SET employee_id = NULL WHERE employee_id = $id;
            UPDATE employees SET active = 0 WHERE id = $id;
            DELETE FROM employees WHERE id = $id AND NOT EXISTS (SELECT 1 FROM collected WHERE employee_id = $id);
            """, ("$id", id));
    }

    /// <summary>Закрепляет камеру за сотрудником; null снимает закрепление.</summary>
    public void AssignDevice(long deviceId, long? employeeId)
    {
        using var db = StationDb.Open(dbPath);
        db.Execute("UPDATE devices SET employee_id = $employee WHERE id = $id", ("$employee", employeeId), ("$id", deviceId));
    }

    /// <summary>
    /// The first three string columns are NOT NULL in the schema, so GetString is never handed NULL
    /// there.
    /// </summary>
    private static Employee Read(Microsoft.Data.Sqlite.SqliteDataReader r) =>
        new(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetBoolean(4), r.NullableLong(5));
}
