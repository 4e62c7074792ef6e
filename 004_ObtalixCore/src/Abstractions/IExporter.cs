using Obtalix.Core.Export;

namespace Obtalix.Core.Abstractions;

/// <summary>Writes one export job's file through the host; a job that fails throws.</summary>
public interface IExporter
{
    void Export(ExportJob job);
}
