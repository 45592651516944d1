using System;

/// <summary>The current design competition, from the log-in and student-info replies.</summary>
public class CompetitionDetails
{
    public int id;
    public EnuDesignType module;
    public string title;
    public string description;
    public string subject;
    public string subjectExt;
    public string email_title;
    public string prize;
    public string banner_url;
    public string termsAndConditions;
    public string termsUrl;
    public string language;
    public DateTime end_time;
    public string videoUrl;
    /// <summary>The user's entry, or null before they enter.</summary>
    public CompetitionSubmission userSubmission;
}
