namespace Calralio.AsBuilt
{
    /// <summary>What a push carries: one database's scripts, or a server's own objects.</summary>
    public enum PushKind
    {
        Database,
        Server
    }

    /// <summary>Whether an organization lets this app read its repositories.</summary>
    public enum OrgAccess
    {
        Approved,
        NotApproved,
        Unknown
    }
}
