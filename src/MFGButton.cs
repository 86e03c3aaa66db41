/*
 * Forwards each click, with this object's name, to the MFG_Menu object's handler.
 */
using UnityEngine;
using UnityEngine.UI;

public class MFGButton : MonoBehaviour
{

    public void OnClick()
    {
        GameObject.Find("MFG_Menu").GetComponent<MFG_Menu>().OnClick(this.gameObject.name, this.gameObject);
    }

    
}
