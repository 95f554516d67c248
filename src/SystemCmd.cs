/*
 * Command codes for the header's Cmd field; the factories test JOINGAMECmd.
 */
namespace NetWork
{
    public class SystemCmd
    {
        public const int JOINGAMECmd = 0;
        public const int GAMETRADECmd = 1;
        public const int USERPUTCmd = 2;
        public const int GAMERESULTCmd = 3;
    }
}
