/*
 * Supplies the data root, the logs, packs, backups and config folder paths, and a portable flag.
 */
namespace FrameGenManagerNext.Core.Features.App;

public interface IAppEnvironment
{
    string DataRoot { get; }
    string LogsDirectory { get; }
    string PacksDirectory { get; }
    string BackupsDirectory { get; }
    string ConfigDirectory { get; }
    bool IsPortable { get; }
}
