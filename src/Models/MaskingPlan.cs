namespace StingrayDbMasking.Models;

/// <summary>A profile set against a database's schema and roles.</summary>
public sealed class MaskingPlan
{
    public DatabaseSchema Schema { get; init; } = new();
    public MaskingProfile Profile { get; init; } = new();
    public IReadOnlyList<DatabaseUser> AllUsers { get; init; } = [];

    /// <summary>The roles to mask; for SelectedUsers the profile's, even those not in AllUsers.</summary>
    public IReadOnlyList<string> MaskedUsers => Profile.Scope == MaskingScope.SelectedUsers
        ? Profile.Users
        : AllUsers.Select(u => u.Name).Where(n => !Profile.Users.Contains(n)).ToList();

    /// <summary>The roles of AllUsers that see real data.</summary>
    public IReadOnlyList<string> ExemptUsers => AllUsers.Select(u => u.Name).Except(MaskedUsers).ToList();
}
