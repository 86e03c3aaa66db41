using System.IO;
using UnityEngine;

public static partial class MobileAppScene
{
    /// <summary>
    /// The mobile onboarding (it hides itself once finished); the firmware the app offers is firmware.bin in
    /// the data folder, as a build would bundle an image.
    /// </summary>
    static partial void BuildOnboardingParts(Transform root)
    {
        MainMobileFlowController flow = Child(root, "Onboarding").gameObject.AddComponent<MainMobileFlowController>();
        string image = Path.Combine(Application.persistentDataPath, "firmware.bin");
        if (File.Exists(image))
        {
            Wire(flow, "firmwareImage", File.ReadAllBytes(image));
        }
    }
}
