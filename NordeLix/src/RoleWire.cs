/*
 * Converts roles to and from their uppercase wire strings.
 */
namespace NordeLix
{
    public static class RoleWire
    {
        /// <summary>
        /// Every role except Host is written as PARTICIPANT.
        /// </summary>
        public static string Name(Role role) 
        {
            return role switch 
            {
                Role.Host => "HOST",
                _ => "PARTICIPANT"
            };
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so any other string, such as "host", yields null.
        /// </summary>
        public static Role? Parse(string wire)
        {
            return wire switch 
            {
                "HOST" => Role.Host,
                "PARTICIPANT" => Role.Participant,
                _ => null
            };
        }
    }

}
