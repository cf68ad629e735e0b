/*
 * Applies a dispatcher's signal instruction to one section of the current route. The section index
 * is bounds-checked, and a section with no aspects is ignored. The mode then chooses between
 * setting an aspect, turning the signal dark and clearing dispatcher control, and afterwards the
 * route updates that section. In aspect mode the section first judges the request, and any
 * refusing verdict is reported through SignalControl and returns before the update.
 */
using OpenBveApi.Routes;
namespace OpenBve.Multiplayer
{
    internal class DispatcherSetSignalCommand : ClientCommand
    {
        public DispatcherSetSignalCommand(Connection connection) : base(connection)
        {
        }

        public override void Invoke(global::Multiplayer.Data.Packet packet)
        {
            global::Multiplayer.SignalCommandData data = global::Multiplayer.Data.PacketParser.Init(packet).GetData<global::Multiplayer.SignalCommandData>();
            if (data == null)
            {
                return;
            }

            RouteManager2.SignalManager.Section[] sections = Program.CurrentRoute?.Sections;
            // An index outside 0 to Length-1 is dropped, for example 10 on a route with 10
            // sections, as is any packet that arrives while no route is current.
            if (sections == null || data.SectionIndex < 0 || data.SectionIndex >= sections.Length)
            {
                return;
            }

            RouteManager2.SignalManager.Section section = sections[data.SectionIndex];
            if (section == null || section.Aspects == null || section.Aspects.Length == 0)
            {
                return;
            }

            switch (data.Mode)
            {
                case global::Multiplayer.SignalControlMode.Aspect:
                    int aspectIndex = SignalControl.AspectIndexFor(section, data.Colour);
                    RouteManager2.SignalManager.Section.AspectInstructionVerdict verdict = section.JudgeAspectInstruction(aspectIndex, data.Locked, data.Standing, data.BlockProtection);
                    switch (verdict)
                    {
                        case RouteManager2.SignalManager.Section.AspectInstructionVerdict.NoSuchAspect:
                            SignalControl.Refuse(data, null);
                            return;
                        case RouteManager2.SignalManager.Section.AspectInstructionVerdict.ExtendedRedAhead:
                            SignalControl.Refuse(data, section.ExtendedRedAhead);
                            return;
                        case RouteManager2.SignalManager.Section.AspectInstructionVerdict.ProtectionInterlocked:
                            SignalControl.RefuseForProtection(data, section);
                            return;
                        case RouteManager2.SignalManager.Section.AspectInstructionVerdict.AlreadyInForce:
                            // A repeat of the standing indication costs nothing.
                            return;
                        default:
                            // Extended red applies only when the requested colour is Danger; with
                            // any other colour, the extended-red flag is ignored and the aspect is
                            // set without it.
                            section.SetDispatcherAspect(aspectIndex, data.Locked, data.BlockProtection, data.ExtendedRed && data.Colour == global::Multiplayer.SignalColour.Danger);
                            break;
                    }
                    break;
                case global::Multiplayer.SignalControlMode.Dark:
                    section.TurnOff(data.BlockProtection);
                    break;
                // Any mode other than Aspect and Dark, including values this game does not name,
                // clears dispatcher control of the section.
                default:
                    section.ClearDispatcher(data.BlockProtection);
                    break;
            }

            // Updating the section reconciles its objects with the new state.
            Program.CurrentRoute.UpdateSection(data.SectionIndex);
        }
    }
}
