/*
 * Imports a scene packed as an .omf archive that the user picks in a file browser. The archive is
 * unzipped into a folder named after the file, under ImportedContent in the app's persistent data
 * path. The .omd file of the same name in that folder is loaded into an OMD object, which is
 * pointed at the folder, saved to the library, shown in the scene library and written out as JSON.
 * The Button's click listener follows the component's enabled state, as in the media button.
 */
using System.IO;
using UnityEngine;
using Assets.SimpleZip;
using SimpleFileBrowser;
using UnityEngine.UI;
using SELDEREX.Data;

public class AddSceneButton : MonoBehaviour
{
    private Button _button;

    private string omfFileType;
    // Start is called before the first frame update
    void Start() {
        omfFileType = NativeFilePicker.ConvertExtensionToFileType("omf");
        var permission = NativeFilePicker.CheckPermission();
        switch (permission) {
            case NativeFilePicker.Permission.Denied: break;
            case NativeFilePicker.Permission.Granted: break;
            case NativeFilePicker.Permission.ShouldAsk: break;
        }
        Debug.Log("Permission result: " + permission);
    }

    private void Awake() {
        _button = GetComponent<Button>();
    }
    private void OnEnable() => _button.onClick.AddListener(AddScene);
    private void OnDisable() => _button.onClick.RemoveListener(AddScene);
    private void AddScene() => OnAddSceneButtonClicked();

    public void OnAddSceneButtonClicked() {
        Debug.Log("Wants to import scene");
        string[] extensionList = { ".omf" };
        FileBrowser.SetFilters(true, extensionList);
        FileBrowser.ShowLoadDialog(OnSuccessImport, OnCancelImport, FileBrowser.PickMode.Files, false, null, null, "Load", "Select");
    }

    public string GetFileName(string file) {
        return Path.GetFileNameWithoutExtension(file);
    }

    void OnSuccessImport(string[] results) {
        // Creates the parent folder first so decompression has somewhere to write; CreateDirectory
        // does nothing if the folder already exists.
        Directory.CreateDirectory(Application.persistentDataPath + "/ImportedContent");
        var path = FileBrowser.Result == null ? results[0] : FileBrowser.Result[0];
        if (path == null) {
            Debug.Log("Import File: NO valid File Path");
            return;
        }
        Debug.Log("Import Success");
        string importFolder = Application.persistentDataPath + "/ImportedContent/";
        // For a file named Forest.omf the contents go to ImportedContent/Forest.
        Zip.DecompressArchive(path, importFolder + GetFileName(path), true);
        //Check if File exists
        if (Directory.Exists(importFolder + GetFileName(path))) {
            Debug.Log("Imported File Exists");

            //Pull data from the OMD and store its content in memory
            OMD omdData = new OMD();
            // The archive must hold Forest.omd at the top of that folder; if loading fails, the
            // method returns before anything is saved.
            if (!OlfactoryMediaDataHandler.LoadOMDFile(importFolder + GetFileName(path) + "/" + GetFileName(path) + ".omd", ref omdData)) {
                Debug.Log("Failed to Load OMD File Data on add scene button execution");
                return;
            }
            // Set after loading so the saved entry points at the extracted folder.
            omdData.MediaDirectory = importFolder + GetFileName(path);
            Debug.Log("Media Saved at " + Application.persistentDataPath + "/ImportedContent");
            // The library entry is stored before the UI adds the scene, and the JSON is written
            // last.
            SavedDataManager.Instance.SaveOMDToLibrary(omdData);
            UIManager.Instance.AddNewSceneToSceneLibrary();
            SavedDataManager.Instance.SaveJsonData();
        }
        else {
            Debug.Log("Imported File Does Not Exist");
        }
    }
    void OnCancelImport() {
        Debug.Log("Import Canceled");
    }
}
