/*
 * Contract the effect code uses to share wound packets in multiplayer, gated per puppet by
 * CanControl.
 */
namespace Crimson;

internal interface ICrimsonNetwork {
    bool Active { get; }
    string Status { get; }
    bool CanControl(Il2CppSLZ.Marrow.PuppetMasta.PuppetMaster puppet);
    void Send(Core.EffectPacket packet, Il2CppSLZ.Marrow.PuppetMasta.PuppetMaster puppet);
    void SendPlayer(Core.EffectPacket packet, Il2CppSLZ.Marrow.RigManager rig);
}
