using SELDEREX;
using UnityEngine;

public class OSPairTest : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        // Test only: connects to every newly found device without asking, logging after each
        // connect request.
        ConnectionManager.instance.OnNewDeviceFound.AddListener((x) => {
            ConnectionManager.instance.ConnectToDevice(x.nativeDeviceRef);
            Debug.Log("Connected Via OS Pairing");
        });
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
