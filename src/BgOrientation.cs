using UnityEngine;

/// <summary>
/// Shows the portrait or the landscape version of an overlay background.
/// </summary>
public class BgOrientation : MonoBehaviour
{
    [SerializeField] GameObject portrait;
    [SerializeField] GameObject landscape;

    public void ChangeOrientation()
    {
        bool isPortrait = Orientation.instance == null || Orientation.instance.isPortrait;
        portrait.SetActive(isPortrait);
        landscape.SetActive(!isPortrait);
    }
}
