/*
 * Checks the pure decisions behind taking tasks: when to leave a task on the broker, when to hand
 * one back, which robot account to use and which operator id to report.
 */
using EvvaDor.WindowsFlow.ClassLibrary.Model;
using EvvaDor.WindowsFlow.ClassLibrary.RabbitMQ;
using EvvaDor.WindowsFlow.ClassLibrary.RobotAccounts;
using EvvaDor.WindowsFlow.ClassLibrary.Telemetry;

namespace EvvaDor.WindowsFlow.Tests;

/// <summary>The rules the intake and the account pool decide by.</summary>
public class IntakeRulesTests
{
    [Fact]
    public void A_task_waits_on_the_broker_while_slots_or_rds_licences_are_used_up()
    {
        // With 2 of 2 slots busy, the slots are named even though RDS licences are free. With 1 of
        // 1 licence in use, the licence is named. With 1 of 2 slots busy and a licence free, the
        // result is null.
        Assert.Equal("all 2 slot(s) busy", IntakeGate.ReasonNotToPull(2, 2, 0, 5));
        Assert.Equal("no free RDS licence (1/1 in use)", IntakeGate.ReasonNotToPull(0, 2, 1, 1));
        Assert.Null(IntakeGate.ReasonNotToPull(1, 2, 0, 1));
    }

    [Fact]
    public void A_task_is_handed_back_while_its_robot_account_is_busy()
    {
        // The busy-account match ignores case: Robot1 matches robot1.
        Assert.Contains("already running a task", IntakeGate.ReasonToReturn("Robot1", new[] { "robot1" }, false));
        Assert.Contains("already has an RDP session", IntakeGate.ReasonToReturn("robot1", Array.Empty<string>(), true));
        Assert.Null(IntakeGate.ReasonToReturn("robot1", new[] { "robot2" }, false));
    }

    [Fact]
    public void The_pool_hands_out_the_first_account_neither_reserved_nor_in_a_session()
    {
        var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "robot1" };

        Assert.Equal("robot3", RobotAccountPool.ChooseFree(new[] { "robot1", "robot2", "robot3" }, login => login == "robot2", reserved));
        // ROBOT1 is refused because the reserved set compares without regard to case.
        Assert.Null(RobotAccountPool.ChooseFree(new[] { "ROBOT1" }, _ => false, reserved));
    }

    [Fact]
    public void The_operator_id_is_the_configured_name_else_the_machine_name()
    {
        // Surrounding spaces are trimmed, and with no name set the machine name is used.
        Assert.Equal("sap-vm-01", OperatorIdentity.ResolveId(new InstallationSettings { OperatorName = " sap-vm-01 " }));
        Assert.Equal(Environment.MachineName, OperatorIdentity.ResolveId(new InstallationSettings()));
    }
}
