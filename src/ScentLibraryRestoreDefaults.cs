using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;

/// <summary>
/// Has no behaviour yet; its lifecycle methods are empty.
/// </summary>
public class ScentLibraryRestoreDefaults : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
