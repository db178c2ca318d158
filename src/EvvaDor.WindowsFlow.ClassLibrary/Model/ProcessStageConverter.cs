using System.Text;

namespace EvvaDor.WindowsFlow.ClassLibrary.Model;

/// <summary>
/// Writes a <see cref="ProcessStage"/> under its wire name: the declared name in lower snake case
/// (EnvSetup is "env_setup"), the name that keys stage_timeouts_seconds too.
/// </summary>
public class ProcessStageConverter() : WireNameConverter<ProcessStage>(ToWireName)
{
    public static string ToWireName(ProcessStage stage)
    {
        var name = stage.ToString();
        var wire = new StringBuilder();
        for (var i = 0; i < name.Length; i++)
        {
            if (i > 0 && char.IsUpper(name[i])) wire.Append('_');
            wire.Append(char.ToLowerInvariant(name[i]));
        }
        return wire.ToString();
    }
}
