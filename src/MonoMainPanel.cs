/*
 * Per-panel settings that MainPanelTransitioner reads on entry: the panel's screen, theme and
 * footer.
 */
using UnityEngine;

public class MonoMainPanel : MonoBehaviour
{
    public ScreenState screenState;
    public ThemeState themeState;
    public FooterState footerState;
}
