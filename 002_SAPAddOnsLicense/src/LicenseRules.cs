namespace SAP_AddOns_License;

/// <summary>
/// The few numbers everyone must agree on. "Calendar day"
/// everywhere is the Vietnam day (UTC+7): a day runs from 00:00 to 23:59:59 there.
/// Anything expressed in elapsed time (tolerance, offline window) stays a TimeSpan.
/// </summary>
public static class LicenseRules
{
    /// <summary>Trial length in days, counted from first activation.</summary>
    public const int TrialDays = 30;

    /// <summary>Days an unactivated key stays usable for a first activation, counted from issue.</summary>
    public const int ActivationDays = 30;

    /// <summary>Allow this much local clock drift before calling the clock wrong.</summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(2);

    /// <summary>A warning becomes an alert when fewer days than this are left.</summary>
    public static readonly TimeSpan ExpiringWarning = TimeSpan.FromDays(7);
    /// <summary>Same as <see cref="ExpiringWarning"/> for file licenses — because they do not auto-renew.</summary>
    public static readonly TimeSpan FileExpiringWarning = TimeSpan.FromDays(14);

    /// <summary>Warn when the last online check is older than this.</summary>
    public static readonly TimeSpan NotCheckedWarning = TimeSpan.FromHours(48);

    /// <summary>How long we keep going offline after the last check.</summary>
    public static readonly TimeSpan OfflineAllowance = TimeSpan.FromDays(7);

    /// <summary>Vietnam time, one fixed +7 offset.</summary>
    public static readonly TimeSpan VietnamOffset = TimeSpan.FromHours(7);

    /// <summary>The calendar date in Vietnam time.</summary>
    public static DateOnly VietnamDate(DateTimeOffset at) =>
        DateOnly.FromDateTime(at.ToOffset(VietnamOffset).DateTime);

    /// <summary>23:59:59 at the end of a YYYY-MM-DD date, expressed as UTC.</summary>
    public static DateTimeOffset EndOfDayVietnam(DateOnly date) =>
        new DateTimeOffset(date.ToDateTime(new TimeOnly(23, 59, 59)), VietnamOffset).ToUniversalTime();

    /// <summary>30 days after first activation → the day the trial ends.</summary>
    public static DateTimeOffset TrialEnd(DateTimeOffset firstActivation) =>
        EndOfDayVietnam(VietnamDate(firstActivation).AddDays(TrialDays));

    /// <summary>30 days from issue → the day an unactivated key stops being accepted.</summary>
    public static DateTimeOffset ActivateBy(DateTimeOffset issued) =>
        EndOfDayVietnam(VietnamDate(issued).AddDays(ActivationDays));

    /// <summary>
    /// Calendar check: try again after 7 days at most, never past expiry.
    /// </summary>
    public static DateTimeOffset OfflineUntil(DateTimeOffset checkedAt, DateTimeOffset expiresAt) =>
        checkedAt + OfflineAllowance < expiresAt ? checkedAt + OfflineAllowance : expiresAt;

    /// <summary>
    /// Trusted time for an offline license file (no phone-home): go from the server stamp in the
    /// file by the local clock's forward movement. Moving the clock back freezes the added time
    /// (the check then sees clock-back), so re-dating cannot buy days. Null = the clock jumped
    /// further back than drift, wait for the clock to catch up.
    /// </summary>
    public static DateTimeOffset? TrustedNow(DateTimeOffset serverAtCheck,
        DateTimeOffset localAtCheck, DateTimeOffset localNow)
    {
        // Measured only on the local clock, so the server stamp anchors the absolute time while
        // this line supplies elapsed time.
        TimeSpan elapsed = localNow - localAtCheck;
        // Backward moves within the two-hour tolerance are treated as drift and count as zero
        // elapsed time rather than failing.
        if (elapsed < -ClockTolerance)
        {
            return null;
        }

        // Time never goes backwards from the server stamp; e.g. a stamp of 10:00, a local check at
        // 09:00 and now 12:00 give 13:00.
        return serverAtCheck + (elapsed > TimeSpan.Zero ? elapsed : TimeSpan.Zero);
    }

    /// <summary>One place that decides what a license says now: the block if any, else a warning.</summary>
    public static LicenseEvaluation Evaluate(LicensePayload licence, DateTimeOffset now, bool clockWentBack = false)
    {
        TimeSpan remaining = licence.ExpiresAt - now;
        // Floor makes a partial day count down, so 2.5 days left gives 2 and 3 hours past expiry
        // gives -1.
        int remainingDays = (int)Math.Floor(remaining.TotalDays);

        // Arm order is the priority: status blocks first, then expiry, then clock-back, then the
        // offline window, so only the most serious block is reported.
        LicenseBlock block = licence.Status switch
        {
            LicenseStatuses.Suspended => LicenseBlock.Suspended,
            LicenseStatuses.Revoked => LicenseBlock.Revoked,
            LicenseStatuses.Replaced => LicenseBlock.Replaced,
            _ when licence.Status == LicenseStatuses.Expired || now > licence.ExpiresAt =>
                licence.Kind == LicenseKinds.Trial ? LicenseBlock.TrialEnded : LicenseBlock.Expired,
            _ when clockWentBack || now < licence.CheckedAt - ClockTolerance => LicenseBlock.ClockBack,
            _ when now > licence.OfflineUntil => LicenseBlock.OfflineOver,
            _ => LicenseBlock.None,
        };

        bool file = LicenseDeliveries.IsFile(licence);
        // A warning is only given when there is no block; a stale-check warning takes precedence
        // over expiry.
        LicenseWarning warning = block != LicenseBlock.None ? LicenseWarning.None
            : !file && now - licence.CheckedAt > NotCheckedWarning ? LicenseWarning.NotChecked
            : licence.ExpiresAt - now <= (file ? FileExpiringWarning : ExpiringWarning) ? LicenseWarning.Expiring
            : LicenseWarning.None;

        return new LicenseEvaluation(block, warning, remainingDays, licence.OfflineUntil);
    }
}
