/*
 * Names the three layers a setting can come from: default, user and project.
 */
namespace Obtalix.Core.Settings;

public enum SettingLayer
{
    Default,
    User,
    Project
}
