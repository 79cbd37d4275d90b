/*
 * Immutable positional record holding one device's id, serial, label, name and seen-time text,
 * plus optional employee, department and firmware links.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Security.Cryptography;
using TelviRel;
using Microsoft.Data.Sqlite;
using MySqlConnector;

namespace TelviRel.Services;

/// <summary>
/// Record equality compares all ten positional values, the four nullable ones included.
/// </summary>
public sealed record DeviceRecord(
    long         Id,
    string       Serial,
    string       Label,
    string       Name,
    string       FirstSeen,
    string       LastSeen,
    string?      EmployeeName,
    long?        DepartmentId,
    string?      FirmwareId,
    long?        EmployeeId);
