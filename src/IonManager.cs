/*
 * Keeps the most recently woken IonManager in the static instance field.
 */
using SELDEREX;
using UnityEngine;

public class IonManager : MonoBehaviour
{
    public static IonManager instance;


    void Awake()
    {
        instance = this;
    }



}
