/*
 * Imports and exports scent formulas as SavedFormula objects. An import reads the picked file by
 * its extension. .odor is read line by line, .csv is read as one comma-separated line, .csvi holds
 * the comma-separated triples plus two number lines, and any other extension is read as JSON. The
 * result is saved to the user library and shown in the UI. An export converts the formula to JSON,
 * waits for the save dialog, then writes .odor, .csv or .csvi text depending on the extension the
 * user chose. The writers and readers for each format use matching layouts.
 */
using System.Collections.Generic;
using SimpleFileBrowser;
using UnityEngine;
using Newtonsoft.Json;
using SELDEREX.Data;
using System.IO;

public class ImportCSV : MonoBehaviour
{
    /// <summary>
    /// Filled by OnSuccessImport and the loaders it calls, then handed to SavedDataManager.
    /// </summary>
    public SavedFormula _importedFormula;
    /// <summary>
    /// Holds the formula as JSON between OnExportBtnClicked and the save dialog's callback, since
    /// the dialog returns later.
    /// </summary>
    public string jsonDataForExport;
    private string csvFileType;
    // Start is called before the first frame update
    void Start()
    {
        csvFileType = NativeFilePicker.ConvertExtensionToFileType("csvi");
        var permission = NativeFilePicker.CheckPermission();
        switch (permission) {
            case NativeFilePicker.Permission.Denied: break;
            case NativeFilePicker.Permission.Granted: break;
            case NativeFilePicker.Permission.ShouldAsk: break;
        }
        Debug.Log("Permission result: " + permission);
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    public void OnImportBtnClicked()
    {
        Debug.Log("Wants to import");
        string[] extensionList = {".odor"};
        FileBrowser.SetFilters(true, extensionList);
        FileBrowser.ShowLoadDialog(OnSuccessImport, OnCancelImport, FileBrowser.PickMode.Files, false, null, null, "Load", "Select");
    }

    /// <summary>
    /// Returns the text after the last dot, without the dot, so "rose.odor" gives "odor"; a path
    /// with no dot comes back whole.
    /// </summary>
    public string GetExension(string file) {
        string[] exploded = file.Split('.');
        return exploded[exploded.Length - 1];
    }

    void OnSuccessImport(string[] results) {
        var path = FileBrowser.Result == null ? results[0] : FileBrowser.Result[0];
        if (path == null) {
            Debug.Log("Import File: NO valid File Path");
            return;
        }
        // Each import fills a new formula, so earlier library entries keep theirs.
        _importedFormula = new SavedFormula();
        Debug.Log("Import Success");

        string extension = GetExension(path);
        // The whole file is read as text for the csv, csvi and JSON branches; the .odor branch
        // reads the file again as lines.
        string imported = FileBrowserHelpers.ReadTextFromFile(path);

        OdorAsset parsedAsset = new OdorAsset();
        // Only .odor is offered in the filter, but the all-files filter allows picking other
        // extensions, which are handled below.
        if (extension == "odor") {
            string[] lines = File.ReadAllLines(path);
            ParseFileContent(lines, parsedAsset);
            LoadOdorAsset(parsedAsset);
        }
        else if (extension == "csv") {
            LoadCSV(imported);
        }
        else if (extension == "csvi") {
            LoadCSVi(imported);
        }
        else {
            // Any extension other than odor, csv or csvi is treated as a JSON SavedFormula and
            // replaces the new formula made above.
            _importedFormula = JsonConvert.DeserializeObject<SavedFormula>(imported);
        }
        SavedDataManager.Instance.SaveScentToUserLibrary(_importedFormula);
        SavedDataManager.Instance.SaveJsonData();
        UIManager.Instance.AddNewUserScent();
    }

    void OnCancelImport() {
        Debug.Log("Import Canceled");
    }

    private bool LoadOdorAsset(OdorAsset Asset) {
        _importedFormula.name = Asset.odorName;
        _importedFormula.cartridgeName = Asset.cartridgeName;
        // Pairs are appended to the formula's list in file order.
        for (int i = 0; i < Asset.formulasData.Count; i++) {
            _importedFormula.formulaDataList.Add(Asset.formulasData[i]);
        }
        return true;
    }

    private void ParseFileContent(string[] lines, OdorAsset data) {
        // Layout: line one is the cartridge name, line two the mix count, line three the odor
        // name, line four the comma-separated odor and intensity pairs written by WriteOdorToFile.
        data.cartridgeName = lines[0]; //Cartridge Name
        // The cast is unchecked by default, so a negative count becomes a large uint.
        data.mixCount = (uint)int.Parse(lines[1]); // Mix Count
        data.odorName = lines[2]; // Odor Name
        data.formulasData = new List<FormulaData>();

        // A formula with no entries is exported without a fourth line.
        string[] formulas = (lines.Length > 3 ? lines[3] : string.Empty).Split(new[] { "," }, System.StringSplitOptions.RemoveEmptyEntries);
        string odor = string.Empty;
        int intensity = 0;
        // A non-numeric token sets the odor and a numeric one sets the intensity. A pair is added
        // only when both are set and the intensity is above zero, and then both are reset. For
        // "Rose, 5, Mint, 0, Lemon, 3," Rose 5 is added, Mint with 0 is kept pending until Lemon
        // replaces it, and Lemon 3 is added.
        foreach (string lineContent in formulas) {
            // All spaces are removed, so "Sea Salt" becomes "SeaSalt". The lone space left by the
            // writer's trailing separator becomes empty, and that empty token clears the odor
            // without adding anything.
            var trim = lineContent.Replace(" ", string.Empty);
            if (!IsNumeric(trim)) {
                odor = trim;
            }
            else {
                intensity = int.Parse(trim);
            }

            if (!string.IsNullOrEmpty(odor) && intensity > 0) {
                var current = new FormulaData {
                    odor = odor,
                    intensity = intensity
                };
                data.formulasData.Add(current);
                odor = string.Empty;
                intensity = 0;
            }
        }
    }

    public bool IsNumeric(string value) {
        // Only whole numbers count, so "2.5" is treated as an odor name.
        return int.TryParse(value, out _);
    }

    private bool LoadCSV(string csvData) {
        // The first item is the formula name and the rest alternate odor and intensity, for
        // example "Rose Mix, Rose, 5, Mint, 3".
        List<string> CSVLines = new List<string>(csvData.Split(','));
        _importedFormula.name = CSVLines[0];
        CSVLines.RemoveAt(0);

        List<FormulaData> result = new List<FormulaData>();
        List<string> odors = new List<string>();
        List<string> intensities = new List<string>();

        // An odd count of items after the name leaves the last odor without an intensity, so the
        // count check below fails.
        for (int i = 0; i < CSVLines.Count; i += 2) {
            odors.Add(CSVLines[i].Trim(' '));
            if (i + 1 < CSVLines.Count) intensities.Add(CSVLines[i + 1].Trim(' '));
        }
        if (odors.Count != intensities.Count) {
            return false;
        }

        for (int i = 0; i< odors.Count; i++) {
            // FormulaData can be assigned field by field without new only because it is a struct,
            // so each entry is added to the list as a value.
            FormulaData formulaData;
            formulaData.odor = odors[i];
            // int.Parse throws on an intensity that isn't a whole number.
            formulaData.intensity = int.Parse(intensities[i]);
            formulaData.notes = "";
            _importedFormula.formulaDataList.Add(formulaData);
        }
        return true;
    }

    private bool LoadCSVi(string csvData) {
        // Layout: the first line holds the name followed by odor, intensity and note triples, the
        // second line holds the send rate and the third the burst count.
        List<string> CSVLines = new List<string>(csvData.Split('\n'));
        List<string> firstLine = new List<string>(CSVLines[0].Split(','));
        _importedFormula.name = firstLine[0];
        firstLine.RemoveAt(0);

        List<FormulaData> result = new List<FormulaData>();
        List<string> odors = new List<string>();
        List<string> intensities = new List<string>();
        List<string> notes = new List<string>();

        // A partial last triple leaves the three lists with different counts, so the check below
        // returns false.
        for (int i = 0; i < firstLine.Count; i += 3) {
            odors.Add(firstLine[i].Trim(' '));
            if (i + 1 < firstLine.Count) intensities.Add(firstLine[i + 1].Trim(' '));
            if (i + 2 < firstLine.Count) notes.Add(firstLine[i + 2].Trim(' '));
        }
        if (odors.Count != intensities.Count || odors.Count != notes.Count) {
            return false;
        }

        for (int i = 0; i < odors.Count; i++) {
            FormulaData formulaData;
            formulaData.odor = odors[i];
            formulaData.intensity = int.Parse(intensities[i]);
            formulaData.notes = notes[i];
            _importedFormula.formulaDataList.Add(formulaData);
        }
        // float.Parse uses the current culture, as does the ToString in JSONtoCSVi, so the two
        // agree when run under the same culture.
        _importedFormula.SendRateInternal = float.Parse(CSVLines[1]);
        _importedFormula.BurstCountInternal = float.Parse(CSVLines[2]);
        return true;
    }

    public void OnExportBtnClicked(SavedFormula _formula) {
        // Serialized with JsonUtility but read back with JsonConvert in the converters below.
        jsonDataForExport = JsonUtility.ToJson(_formula);
        if (jsonDataForExport == null) {
            Debug.Log("JSON Data Failed to Load from _formula, export failed");
            return;
        }

        Debug.Log("Wants to export");
        string[] extensionList = { ".odor" };
        FileBrowser.SetFilters(true, extensionList);
        // The default name is the formula name with .odor, starting in C:\.
        FileBrowser.ShowSaveDialog(OnSuccessExport, OnCancelExport, FileBrowser.PickMode.Files, false, @"C:\", _formula.name + ".odor", "Save As", "Save");
    }
    void OnSuccessExport(string[] results) {
        var path = FileBrowser.Result == null ? results[0] : FileBrowser.Result[0];
        if (path == null) {
            Debug.Log("Attempted To Export with null path.");
            return;
        }
        // The extension the user typed decides the format; other extensions write nothing.
        string extension = GetExension(path);
        if (extension == "odor") {
            OdorAsset Asset = JSONtoOdorAsset(jsonDataForExport);
            WriteOdorToFile(path, Asset);
        }
        else if (extension == "csv") {
            FileBrowserHelpers.WriteTextToFile(path, JSONtoCSV(jsonDataForExport));
        }
        else if (extension == "csvi") {
            FileBrowserHelpers.WriteTextToFile(path, JSONtoCSVi(jsonDataForExport));
        }
    }

    void OnCancelExport() {
    }

    void WriteOdorToFile(string filePath, OdorAsset odorAsset) {
        // StreamWriter overwrites any existing file, and the using block closes it when the
        // writing is done.
        using (StreamWriter writer = new StreamWriter(filePath)) {
            writer.WriteLine(odorAsset.cartridgeName);
            writer.WriteLine(odorAsset.mixCount);
            writer.WriteLine(odorAsset.odorName);
            foreach (FormulaData data in odorAsset.formulasData) {
                // Every odor, intensity pair goes on line four, each followed by a separator.
                writer.Write(string.Format("{0}, {1}, ", data.odor, data.intensity));
            }
        }
    }
    public OdorAsset JSONtoOdorAsset(string JSONData) {
        SavedFormula formula = JsonConvert.DeserializeObject<SavedFormula>(JSONData);
        return new OdorAsset 
        { 
            cartridgeName = DeviceStatus.instance != null ? DeviceStatus.instance.scentPackName.Length > 0 ?
                            DeviceStatus.instance.scentPackName : "Default" : "Default",
            mixCount = (uint)formula.formulaDataList.Count,
            odorName = formula.name,
            formulasData = formula.formulaDataList
        };
    }
    public string JSONtoCSV(string JSONData) {
        SavedFormula formula = JsonConvert.DeserializeObject<SavedFormula>(JSONData);
        string result = formula.name;
        foreach (FormulaData data in formula.formulaDataList) {
            // Produces the layout LoadCSV reads: a formula "Rose Mix" holding Rose at 5 gives
            // "Rose Mix, Rose, 5".
            result += string.Format(", {0}, {1}", data.odor, data.intensity.ToString());
        }
        return result;
    }
    public string JSONtoCSVi(string JSONData) {
        SavedFormula formula = JsonConvert.DeserializeObject<SavedFormula>(JSONData);
        string result = formula.name;
        foreach (FormulaData data in formula.formulaDataList) {
            result += string.Format(", {0}, {1}, {2}", data.odor, data.intensity.ToString(), data.notes);
        }
        // The send rate and burst count go on their own lines after the triples, where LoadCSVi
        // reads them as lines two and three.
        result += "\n" + formula.SendRateInternal.ToString();
        result += "\n" + formula.BurstCountInternal.ToString();
        return result;
    }
}
