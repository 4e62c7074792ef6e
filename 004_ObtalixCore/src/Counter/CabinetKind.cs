namespace Obtalix.Core.Counter;

/// <summary>What a cabinet is; see Cabinet.Thai for the names.</summary>
public enum CabinetKind { Door, DoubleDoor, Drawer, Sink, Appliance, Open, Corner, Filler }
