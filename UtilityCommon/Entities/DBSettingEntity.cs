/*
 * Carries the server, user and pwd strings as plain settable properties.
 */
namespace UtilityCommon.Entities
{
    public class DBSettingEntity
    {
        public string server { get; set; }
        public string user { get; set; }
        public string pwd { get; set; }
    }
}
