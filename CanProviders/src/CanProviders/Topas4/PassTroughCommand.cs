/*
 * Two property-only classes: one holds a command and a target string, the other a reply string and
 * a found flag.
 */
namespace CanProviders.Topas4
{
    public class PassTroughCommand
    {
        public string Command { get; set; }
        public string Target { get; set; }
    }

    public class PassTroughCommandReponse
    {
        public string Reponse { get; set; }
        public bool TargetFound { get; set; }
    }

}
