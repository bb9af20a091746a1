/*
 * Declares each message the server pushes to the judges' clients as a Task-returning method. Under
 * SignalR typed clients, the method name is the event the client receives and the parameters are
 * its payload. The Task completes once the message is sent, not when the client has handled it.
 */
using DradeZa.FigureSkating.Scoring.ServiceContracts;

namespace DradeZa.FigureSkating.Scoring.WebService.Interface;

/// <summary>
/// Typed client of ScoringHub: the messages the judges' clients receive.
/// </summary>
public interface IScoringHub
{
    Task ClientStateUpdate(ClientStateDto data);

    Task RecordingStateUpdate(RecordingStateDto data);

    Task JudgeScoreStateUpdate(JudgeScoreStateDto data);

    Task PanelStateUpdate(PanelStateDto data);

    Task ElementGroupsUpdate(IList<ElementGroupDto> data);

    Task CustomLayoutUpdate(object data);

    Task ForceAction(ForceActionDto data);

    Task HelpResolved();

    Task HideScreen(bool isBackup, bool isHidden);

    Task HurryUp();

    Task LockScreen(bool isLocked);

    Task Message(string text);

    Task RunningTime(string time);

    Task SecondHalfChanged(bool isSecondHalf);

    Task SkaterChanged();

    Task ReloadScreen();

    Task ReloadVideo();
}
