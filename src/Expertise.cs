/*
 * Holds a user's expertise rank together with the vote and answer counts behind it.
 */
namespace Pulse
{
    public class Expertise
    {
            public int Rank { get; set; }
            public int Votes { get; set; }
            public int Answers { get; set; }

            public UserAccount User { get; set; }

            public Expertise(int rank, int votes, int answers, UserAccount user)
            {
                Rank = rank;
                Votes = votes;
                Answers = answers;

                User = user;
            }
    }
}
