/*
 * Wires its own Button so a click stages the previewed scene's OMD as pending deletion and opens
 * the delete-scene modal; the click itself removes nothing.
 */
using UnityEngine.UI;
using UnityEngine;
public class DeleteSceneConfirmationButton : MonoBehaviour
{
    private Button _button;
    [SerializeField] private ScenePreview previewScene;
    private void Awake()
    {
        _button = GetComponent<Button>();
    }

    private void OnEnable()
    {
        _button.onClick.AddListener(OpenConfirmAndPrepOMDToDelete);
    }

    private void OnDisable()
    {
        _button.onClick.RemoveListener(OpenConfirmAndPrepOMDToDelete);
    }

    void OpenConfirmAndPrepOMDToDelete()
    {
        // A null scene name is treated as a scene with no data, so nothing is staged, no modal
        // opens and only an error is logged.
        if (previewScene.SceneOmd.OMDSceneName != null)
        {
            SavedDataManager.Instance.SetPendingSceneToDelete(previewScene.SceneOmd);
            UIManager.Instance.SetDeleteSceneModalActive(true);
        }
        else
        {
            Debug.LogError("You are trying to remove a scene that does not exist. Check Scene Data");
        }
    }
}
