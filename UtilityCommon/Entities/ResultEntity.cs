/*
 * Holds three settable integer counts: total, error and process.
 */
namespace UtilityCommon.Entities
{
    public class ResultEntity
    {
        public int total { get; set; }
        public int error { get; set; }
        public int process { get; set; }
    }
}
