/*
 * Holds one managed account's settings, status and session statistics for JSON storage, plus a
 * per-session record. Only ProtectedPassword is stored, because Password and the live-run fields
 * are marked JsonIgnore. After loading, RestoreSecret must run to fill Password. ProtectSecret
 * must run before saving so the stored form matches the current password.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace JalleLin;

public sealed class ManagedAccount
{
    /// <summary>
    /// A new account gets a 32-hex-digit GUID without hyphens, and on load the stored value
    /// replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Username { get; set; } = string.Empty;

    [JsonIgnore]
    public string Password { get; set; } = string.Empty;

    public string ProtectedPassword { get; set; } = string.Empty;
    public string Server { get; set; } = "SRO GARLAFEN";
    public string Character { get; set; } = string.Empty;
    public List<string> Characters { get; set; } = new();
    public string SourceProfile { get; set; } = "Default";
    public string Profile { get; set; } = string.Empty;
    public string Team { get; set; } = "Mặc định";
    public string Mode { get; set; } = "Train";
    public string FatigueState { get; set; } = "Unknown";
    public string LastError { get; set; } = string.Empty;

    /// <summary>
    /// PipeName, SessionId, Clientless, ProcessId and LastSequence describe only the live run, so
    /// they come back as their defaults after loading.
    /// </summary>
    [JsonIgnore]
    public string PipeName { get; set; } = string.Empty;

    [JsonIgnore]
    public string SessionId { get; set; } = string.Empty;

    public ManagerStatus Status { get; set; } = ManagerStatus.Waiting;
    public DateTime? SessionStartedUtc { get; set; }
    public DateTime? LastUpdateUtc { get; set; }
    public long CurrentGold { get; set; }
    public int CurrentHealth { get; set; }
    public int MaximumHealth { get; set; }
    public int CurrentMana { get; set; }
    public int MaximumMana { get; set; }
    public long GoldPicked { get; set; }
    public long LkdPicked { get; set; }
    public long TabletsPicked { get; set; }
    public long EquipmentPicked { get; set; }
    public long BotRunSeconds { get; set; }
    public int FatigueRemainingSeconds { get; set; }
    public int FatigueFullExpHours { get; set; }
    public int FatigueTotalRewardHours { get; set; }

    [JsonIgnore]
    public bool Clientless { get; set; }

    [JsonIgnore]
    public int ProcessId { get; set; }

    [JsonIgnore]
    public long LastSequence { get; set; }

    public void RestoreSecret() => Password = Dpapi.Unprotect(ProtectedPassword);
    public void ProtectSecret()
    {
        // An empty Password leaves the earlier protected value untouched, so an account that was
        // loaded without being restored keeps its stored secret.
        if (!string.IsNullOrEmpty(Password)) ProtectedPassword = Dpapi.Protect(Password);
    }
}

/// <summary>
/// Statistics for one session of an account, linked by AccountId and SessionId. EndedUtc stays null
/// until an end time is set, and EndReason is recorded alongside it.
/// </summary>
public sealed class SessionRecord
{
    public string SessionId { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string Character { get; set; } = string.Empty;
    public DateTime StartedUtc { get; set; }
    public DateTime? EndedUtc { get; set; }
    public long CurrentGold { get; set; }
    public long GoldPicked { get; set; }
    public long LkdPicked { get; set; }
    public long TabletsPicked { get; set; }
    public long EquipmentPicked { get; set; }
    public long BotRunSeconds { get; set; }
    public string EndReason { get; set; } = string.Empty;
}
