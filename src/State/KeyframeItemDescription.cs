namespace State
{
    /// <summary>
    /// The keyframe group of a timeline step. It carries no data of its own yet.
    /// </summary>
    public class KeyframeItemDescription
    {
    }
}
