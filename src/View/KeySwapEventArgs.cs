/*
 * Holds a profile id and two key ids as read-only values set once in the constructor, with no
 * checks on their ranges.
 */
namespace ObdaRia.View
{
    public class KeySwapEventArgs : System.EventArgs
    {
        public int ProfileId { get; }
        public int KeyIdA { get; }
        public int KeyIdB { get; }

        public KeySwapEventArgs(int profileId, int keyIdA, int keyIdB)
        {
            ProfileId = profileId;
            KeyIdA = keyIdA;
            KeyIdB = keyIdB;
        }
    }
}
