/*
 * Three update states, from up to date to a required update.
 */
namespace Garnorix.MailAi.Application.Updates;

public enum UpdateState
{
    UpToDate = 0,
    Available = 1,
    Required = 2,
}
