/*
 * Defines one side of a transfer. Initialize takes an end point id, and the other members then
 * list, read, create, write and delete content by url, as module text or as raw bytes.
 * HasReadAccess and HasWriteAccess answer synchronously and put the refusal reason in their out
 * argument. WriteTransaction runs an action and returns its result, and the two events report
 * changes of access and of RAPID content with a string.
 */
using RobotStudio.Services.RobApi;
using System;
using System.Threading.Tasks;

namespace ValleTia.Transfer
{
    /// <summary>
    /// One side of a transfer relation, addressed by urls such as "/RAPID/&lt;task&gt;/&lt;module&gt;" and
    /// "/HOME/&lt;file&gt;".
    /// </summary>
    public interface ITransferEndpoint
    {
        Task Initialize(string endpointId);
        Task<string[]> GetChildren(string url);
        Task<string> GetFileText(string url);
        Task<RobModuleAttributes> GetFileAttributes(string url);
        Task CreateFile(string url, RobModuleAttributes attrs);
        Task SetFileText(string url, string text);
        Task DeleteFile(string url);
        Task<byte[]> GetFileData(string url);
        Task SetFileData(string url, byte[] data);
        bool HasReadAccess(string url, out string reason);
        bool HasWriteAccess(string url, out string reason);
        Task<T> WriteTransaction<T>(Func<Task<T>> action);
        event Action<string> AccessChange;
        event Action<string> RapidChange;
    }
}
