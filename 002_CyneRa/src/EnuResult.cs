/// <summary>The "result" field of a server reply: 0 is a failure.</summary>
public enum EnuResult
{
    Error = 0
}
