/*
 * Turns a GameAction into a display label: each known action picks its entry from
 * AppHost.StringTable, and the chosen text is then passed through Translator.Translate.
 */
using ShootAndDestroy;

namespace Engine;

public static class ActionLabels
{
    /// <summary>
    /// Any action not listed falls to unknown_action, so the switch never throws and every label
    /// goes through the same translation.
    /// </summary>
    public static string ActionName(GameAction action) => Translator.Translate(action switch
    {
        GameAction.Forward => AppHost.StringTable.move_forward(), GameAction.Back => AppHost.StringTable.move_back(),
        GameAction.Left => AppHost.StringTable.move_left(), GameAction.Right => AppHost.StringTable.move_right(),
        GameAction.Sprint => AppHost.StringTable.sprint(), GameAction.Crouch => AppHost.StringTable.crouch(),
        GameAction.Jump => AppHost.StringTable.jump(), GameAction.Walk => AppHost.StringTable.walk(),
        GameAction.Reload => AppHost.StringTable.reload(), GameAction.Fire => AppHost.StringTable.fire(),
        GameAction.Aim => AppHost.StringTable.aim(), GameAction.Weapon1 => AppHost.StringTable.weapon_primary(),
        GameAction.Weapon2 => AppHost.StringTable.weapon_secondary(), GameAction.Weapon3 => AppHost.StringTable.weapon_melee(),
        GameAction.Weapon4 => AppHost.StringTable.weapon_throwable(), GameAction.Knife => AppHost.StringTable.melee_attack(),
        GameAction.Grenade => AppHost.StringTable.ability_throw(), GameAction.Thermal => AppHost.StringTable.ability_thermal(),
        GameAction.Light => AppHost.StringTable.ability_light(), GameAction.Drone => AppHost.StringTable.ability_drone(),
        GameAction.View => AppHost.StringTable.zoom(), GameAction.Slide => AppHost.StringTable.slide(),
        _ => AppHost.StringTable.unknown_action(),
    });
}
