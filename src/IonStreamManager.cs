/*
 * Declares an internal MonoBehaviour that has no members of its own.
 */
using UnityEngine;

    class IonStreamManager : MonoBehaviour
    {
        
    }
