/// <summary>
/// Empty class with only a public parameterless constructor and no other members.
/// </summary>
internal class IgnoreWarning
{
    public IgnoreWarning()
    {
    }
}
