/*
 * Carries a user's id, login name and full name, and the names default to empty strings.
 */
namespace SyteLix.Data.Dto
{
    public class CurrentUserDto
    {
        public long Id { get; set; }
        public string UserName { get; set; } = "";
        public string FullName { get; set; } = "";
    }
}
