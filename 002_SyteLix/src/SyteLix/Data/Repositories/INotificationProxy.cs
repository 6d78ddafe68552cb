/*
 * One call that sends a message to a mobile number and returns a string result.
 */
namespace SyteLix.Data.Repositories;

public interface INotificationProxy
{
    Task<string> sendMoramessage(
        string username,
        string password,
        string mobile,
        string message,
        string sendername,
        string unicodetpe);
}
