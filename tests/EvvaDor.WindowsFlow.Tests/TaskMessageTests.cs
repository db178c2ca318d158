/*
 * Checks the wire contract with the platform: task messages deserialize into TaskObject and are
 * validated, encrypted credential fields round-trip through CryptoUtils, and status results
 * serialize with the platform's names. Message is the shared task template, which Robot also
 * reuses to build its task files.
 */
using System.Text.Json;
using EvvaDor.WindowsFlow.ClassLibrary;
using EvvaDor.WindowsFlow.ClassLibrary.AMQ.Model;
using EvvaDor.WindowsFlow.ClassLibrary.Model;

namespace EvvaDor.WindowsFlow.Tests;

public class TaskMessageTests
{
    /// <summary>
    /// With $$ the single braces stay literal JSON; the credentials are encrypted at call time, so
    /// ciphertexts differ between calls.
    /// </summary>
    internal static string Message(string processId = "42", bool withObjectStorage = true) => $$"""
        {
          "process_id": "{{processId}}",
          "execution_id": "exec-1",
          "cretentials": {
            "rdp": { "login": "{{CryptoUtils.Cypher("robot1")}}", "password": "{{CryptoUtils.Cypher("secret")}}",
                     "resolution": { "width": 1920, "height": 1080 } }
            {{(withObjectStorage ? $$""", "objectstorage": { "base_url": "http://127.0.0.1:9000", "login": "{{CryptoUtils.Cypher("key")}}", "password": "{{CryptoUtils.Cypher("secret")}}" }""" : "")}}
          },
          "robot": { "source_code_bucket": "/tasks/robot", "artifacts_bucket": "/artifacts/42" },
          "requested_data": [ { "source": "/inputs/data.csv", "target": "input/data.csv" } ],
          "config": { "stage_timeouts_seconds": { "robot_running": 30, "env_setup": 0 } }
        }
        """;

    [Fact]
    public void A_task_message_is_read_from_its_wire_names_and_validated()
    {
        var task = JsonSerializer.Deserialize<TaskObject>(Message())!;

        Assert.Null(task.ValidationError);
        Assert.Equal("robot1", CryptoUtils.Decypher(task.Credentials.Rdp.Login));
        Assert.Equal(1080, task.Credentials.Rdp.Resolution.Height);
        Assert.Equal("input/data.csv", task.RequestedData.Single().Target);
        Assert.Equal(30, task.Config!.SecondsFor(ProcessStage.RobotRunning));
        // Zero counts as no limit, and a stage the platform does not name has none.
        Assert.Null(task.Config.SecondsFor(ProcessStage.EnvSetup));
        Assert.Null(task.Config.SecondsFor(ProcessStage.SessionStarting));
    }

    [Fact]
    public void A_task_without_its_object_storage_section_is_refused_with_the_first_problem()
    {
        var task = JsonSerializer.Deserialize<TaskObject>(Message(withObjectStorage: false))!;

        Assert.False(task.IsValid);
        // The exact text is compared, so rewording the validation message breaks this test.
        Assert.Equal("cretentials.objectstorage is incomplete", task.ValidationError);
    }

    [Fact]
    public void Encrypted_fields_round_trip_and_never_encrypt_the_same_way_twice()
    {
        var first = CryptoUtils.Cypher("robot-password");

        Assert.Equal("robot-password", CryptoUtils.Decypher(first));
        // Encrypting the same text twice must give different ciphertext, yet each still decrypts
        // to the plaintext.
        Assert.NotEqual(first, CryptoUtils.Cypher("robot-password"));
        // An empty string is refused with ArgumentNullException, not encrypted.
        Assert.Throws<ArgumentNullException>(() => CryptoUtils.Cypher(""));
    }

    [Fact]
    public void Status_messages_carry_the_platforms_wire_names()
    {
        // The status enum is expected as upper snake case and the stage as lower snake case, as
        // the asserts below check.
        var json = Utils.SerializeToJson(new TaskObjectResult
        {
            ProcessId = "42", Status = TaskObjectStatus.SystemError, Stage = ProcessStage.UploadingArtifacts,
        });

        using var document = JsonDocument.Parse(json);
        Assert.Equal("42", document.RootElement.GetProperty("process_id").GetString());
        Assert.Equal("SYSTEM_ERROR", document.RootElement.GetProperty("status").GetString());
        Assert.Equal("uploading_artifacts", document.RootElement.GetProperty("stage").GetString());
    }
}
