/*
 * Logging contract with four severity levels, each taking the reporting source and the message
 * text.
 */
namespace ZALVOLIX.Services;

public interface IAppLogger
{
    void Error(string source, string message);
    void Warning(string source, string message);
    void Info(string source, string message);
    void Debug(string source, string message);
}
