/// <summary>The user's entry in a competition: the design and its description.</summary>
public class CompetitionSubmission
{
    public int id;
    public string design_id;
    public string submission_description;
}
