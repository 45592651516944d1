/// <summary>The user metrics the server tallies (SocialManager.AddToUserMetricTally sends the number).</summary>
public enum MetricType
{
    DesignsViewed
}
