namespace NapstablookMonster
{
    /// <summary>
    /// The ghost's mood states. The numbers are part of the state message (sent as one byte) and
    /// of GlbScene.SetMoodVisual, which draws 0 pale with glints and caps 6 at the same opacity
    /// while the ghost rises in, so Wander must stay 0 and Spawning 6.
    /// </summary>
    internal enum MoodState
    {
        Wander = 0,
        Falling = 1,
        Lying = 2,
        Vanishing = 3,
        Crying = 4,
        Recovery = 5,
        Spawning = 6
    }
}
