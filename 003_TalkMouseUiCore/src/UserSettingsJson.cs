/*
 * Per-device user settings; a new instance means default prompt index 0 and history saving on.
 */
namespace TalkMouseUiCore
{
    public class UserSettingsJson
    {
        public int defaultPromptIndex { get; set; }
        public bool isSaveHistory { get; set; }

        public UserSettingsJson()
        {
            defaultPromptIndex = 0;
            isSaveHistory = true;
        }
    }
}
