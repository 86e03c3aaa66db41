/*
 * Publishes the previewed scene once per component instance. The first click marks the OMD
 * published, rebuilds the explore view and flags new content as pending on the app state machine.
 * It then greys out both the publish and edit controls.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PublishButton : MonoBehaviour
{
    [SerializeField] private ScenePreview preview;
    [SerializeField] private TMP_Text buttonText;
    [SerializeField] private TMP_Text editText;
    [SerializeField] private Button editButton;
    [SerializeField] private Image publishSprite;
    [SerializeField] private Image editSprite;
    [SerializeField] private Button publishButton;
    [SerializeField] private Color inactiveColor;
    
    /// <summary>
    /// Only a successful click sets this. SetPublishedVisuals does not set it, but it disables
    /// publishButton, so no further click arrives.
    /// </summary>
    private bool isPublished;
    void Awake()
    {
        // Replaces any serialized publishButton reference with the Button on this same object.
        publishButton = GetComponent<Button>();
    }
    private void OnEnable()
    {
        publishButton.onClick.AddListener(PublishOMD);
    }

    private void OnDisable()
    {
        publishButton.onClick.RemoveListener(PublishOMD);
    }

    private void PublishOMD()
    {
       
        if (!isPublished)
        {
            SavedDataManager.Instance.SetScenePublished(preview.SceneOmd);
            UIManager.Instance.ReinitalizeExplore();
            isPublished = true;
            AppManager.Instance.appStateMachine.contentState = ContentState.NewContentPending;
            SetPublishedVisuals();
        }
    }

    public void SetPublishedVisuals()
    {
        buttonText.text = "PUBLISHED";
        editText.color = inactiveColor;
        buttonText.color = inactiveColor;
        publishSprite.color = inactiveColor;
        editSprite.color = inactiveColor;
        editButton.interactable = false;
        publishButton.interactable = false;
    }
}
