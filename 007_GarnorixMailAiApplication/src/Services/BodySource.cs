/*
 * Where a message body came from, or that none was available.
 */
namespace Garnorix.MailAi.Application.Services;

public enum BodySource
{
    Cache = 0,
    Server = 1,
    Unavailable = 2,
}
