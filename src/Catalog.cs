/*
 * Holds the fixed lists of text values offered for job application and outreach fields, plus one
 * check that sorts statuses into final and open ones. The model defaults, such as "Saved", "Not
 * started", "Normal", "Email" and "Sent", are entries in these lists.
 */
namespace JobFlowCRM;

public static class Catalog
{
    public static readonly string[] Statuses =
    {
        "Saved",
        "Preparing",
        "Applied",
        "Screening",
        "Interviewing",
        "Offer",
        "Accepted",
        "Rejected",
        "Withdrawn"
    };

    public static readonly string[] OutreachStages =
    {
        "Not started",
        "Target identified",
        "Initial outreach sent",
        "Follow-up in progress",
        "Connected",
        "Referral secured",
        "Closed"
    };

    public static readonly string[] Priorities =
    {
        "Low",
        "Normal",
        "High"
    };

    public static readonly string[] WorkModes =
    {
        "Not specified",
        "On-site",
        "Hybrid",
        "Remote"
    };

    public static readonly string[] PostingStates =
    {
        "Active",
        "Closed",
        "Expired",
        "Unknown"
    };

    public static readonly string[] Channels =
    {
        "Email",
        "LinkedIn",
        "Phone",
        "Text",
        "Referral",
        "Other"
    };

    public static readonly string[] OutreachTypes =
    {
        "Initial",
        "Follow-up",
        "Thank-you",
        "Referral ask",
        "Update",
        "Other"
    };

    public static readonly string[] Outcomes =
    {
        "Sent",
        "Replied",
        "No response",
        "Meeting booked",
        "Referral offered",
        "Declined",
        "Other"
    };

    /// <summary>
    /// The match is exact and case-sensitive, so "accepted" or null returns false. The three
    /// terminal names are the last three entries of Statuses.
    /// </summary>
    public static bool IsTerminalStatus(string status)
    {
        return status is "Accepted" or "Rejected" or "Withdrawn";
    }
}
