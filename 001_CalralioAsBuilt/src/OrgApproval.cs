using System;

namespace Calralio.AsBuilt
{
    /// <summary>
    /// An organization that uses OAuth App access restrictions refuses requests from this client until an
    /// owner approves it for that organization. This explains how to get that approval.
    /// </summary>
    public static class OrgApproval
    {
        /// <summary>
        /// Without a configured client id, falls back to the general applications page; the id is
        /// trimmed and escaped before being placed in the path.
        /// </summary>
        public static string ApprovalUrl()
        {
            string id = Settings.OAuthClientId;
            return string.IsNullOrWhiteSpace(id)
                ? "https://github.com/settings/applications"
                : "https://github.com/settings/connections/applications/" + Uri.EscapeDataString(id.Trim());
        }

        /// <summary>
        /// The org name is inserted as given, and the approval link is appended at the end.
        /// </summary>
        public static string Explain(string org)
        {
            return "The " + org + " organization has not approved AsBuilt yet. On GitHub: Settings > "
                + "Applications > Authorized OAuth Apps > AsBuilt. An organization owner clicks Grant next to "
                + org + "; a member clicks Request, and an owner approves it under the organization's "
                + "Settings > Third-party Access > OAuth app policy. " + ApprovalUrl();
        }
    }
}
