/*
 * Shows a one-time paged introduction. Start skips it when the stored HasSeenIntro flag is 1.
 * Otherwise the next and previous buttons move currentPageIndex through ShowPage, and stepping
 * past the last page ends the intro and stores the flag.
 */
using UnityEngine;
using UnityEngine.UI;

public class IntroFlow : MonoBehaviour
{
    [Header("Pages & Navigation")]
    [SerializeField] private GameObject[] pages;

    [SerializeField] private Button nextButton;
    [SerializeField] private Button prevButton;

    private int currentPageIndex = 0;

    void Start()
    {
        if (PlayerPrefs.GetInt("HasSeenIntro", 0) == 1)
        {
            gameObject.SetActive(false); // Skip intro
            return;
        }

        // RemoveAllListeners clears only listeners added from code, so each click calls NextPage
        // or PreviousPage once. Handlers set in the Inspector stay.
        nextButton.onClick.RemoveAllListeners();
        nextButton.onClick.AddListener(NextPage);

        prevButton.onClick.RemoveAllListeners();
        prevButton.onClick.AddListener(PreviousPage);

        ShowPage(0);
    }

    void ShowPage(int index)
    {
        // An empty page list or an out-of-range index leaves the shown page and currentPageIndex
        // unchanged.
        if (pages == null || pages.Length == 0 || index < 0 || index >= pages.Length)
            return;

        for (int i = 0; i < pages.Length; i++)
        {
            pages[i].SetActive(i == index);
        }

        currentPageIndex = index;

        // The back button is hidden on page 0, so PreviousPage can only be clicked from later
        // pages.
        prevButton.gameObject.SetActive(currentPageIndex > 0);
    }

    void NextPage()
    {
        int nextIndex = currentPageIndex + 1;

        if (nextIndex < pages.Length)
        {
            ShowPage(nextIndex);
        }
        else
        {
            // With 3 pages, pressing next on index 2 gives 3. That is not below 3, so the intro
            // ends here instead of showing a page.
            EndIntro();
        }
    }

    void PreviousPage()
    {
        int prevIndex = currentPageIndex - 1;

        if (prevIndex >= 0)
        {
            ShowPage(prevIndex);
        }
    }

    void EndIntro()
    {
        gameObject.SetActive(false);
        // Storing 1 makes Start hide the intro on every later run.
        PlayerPrefs.SetInt("HasSeenIntro", 1);
    }
}
