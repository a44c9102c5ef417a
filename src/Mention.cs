/*
 * Immutable record of one mention: its text plus its start index and length in the source string,
 * stored as given.
 */
namespace Pulse
{
    public class Mention
    {
        public Mention(int start, int length, string text)
        {
            this.Start = start;
            this.Length = length;
            this.Text = text;
        }

        public string Text { get; private set; }
        public int Start { get; private set; }
        public int Length { get; private set; }
    }
}
