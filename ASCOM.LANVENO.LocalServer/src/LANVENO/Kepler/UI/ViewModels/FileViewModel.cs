/*
 * Settings view model for how and where captured images are saved. Each property setter stores the
 * new value, and when it changes passes the same value to the camera through
 * PushDialogChangeToCamera. UpdateFromCamera fills the properties from the parent model and the
 * camera, and UpdateToCamera writes them back to the same sources. A folder-picker command lets
 * the user choose the save folder.
 */
namespace ASCOM.LANVENO.Kepler.UI.ViewModels;
using global::LANVENO.Server.Contracts;
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.IO;
using System.Windows.Input;

public class FileViewModel : TabViewModelBase
{
    /// <summary>
    /// Backing fields for the bindable properties; SetProperty compares against these, so an
    /// unchanged value is not pushed to the camera again.
    /// </summary>
    private bool _isIsSaveAsRaw;
    private bool _isIsSaveAsBin;
    private bool _isIsSaveAsFits;
    private bool _isSaveLdr;
    private bool _isSaveHdr;
    private bool _isSaveMerged;
    private string _fileSaveFolder;
    private string _fileSaveName;

    /// <summary>
    /// Browse for the storage folder command.
    /// </summary>
    public ICommand BrowseForRootFolder { get; }

    public bool IsSaveAsRaw { 
        get => _isIsSaveAsRaw;
        set
        {
            // SetProperty reports true only when the value differs, so setting true when the field
            // is already true pushes nothing.
            if (SetProperty(ref _isIsSaveAsRaw, value))
                PushDialogChangeToCamera(() => CurrentCamera.IsSaveAsRaw = value);
        }
    }

    public bool IsSaveAsBin
    {
        get => _isIsSaveAsBin;
        set
        {
            if (SetProperty(ref _isIsSaveAsBin, value))
                PushDialogChangeToCamera(() => CurrentCamera.IsSaveAsBin = value);
        }
    }

    public bool IsSaveAsFits
    {
        get => _isIsSaveAsFits;
        set
        {
            if (SetProperty(ref _isIsSaveAsFits, value))
                PushDialogChangeToCamera(() => CurrentCamera.IsSaveAsFits = value);
        }
    }

    /// <summary>
    /// Has no backing field: reads and writes ParentModel directly and, unlike the other setters,
    /// pushes to the camera on every set, even when the value is unchanged.
    /// </summary>
    public bool IsSaveFitsAsFloat
    {
        get => ParentModel.IsSaveFitsAsFloat;
        set 
        {
            ParentModel.IsSaveFitsAsFloat = value;
            PushDialogChangeToCamera(() => CurrentCamera.IsSaveFitsAsFloat = value);
        }
    }

    public bool IsSaveLdr
    {
        get => _isSaveLdr;
        set
        {
            if (SetProperty(ref _isSaveLdr, value))
                PushDialogChangeToCamera(() => CurrentCamera.IsSaveLdr = value);
        }
    }

    public bool IsSaveHdr
    {
        get => _isSaveHdr;
        set
        {
            if (SetProperty(ref _isSaveHdr, value))
                PushDialogChangeToCamera(() => CurrentCamera.IsSaveHdr = value);
        }
    }

    public bool IsSaveMerged
    {
        get => _isSaveMerged;
        set
        {
            if (SetProperty(ref _isSaveMerged, value))
                PushDialogChangeToCamera(() => CurrentCamera.IsSaveMerged = value);
        }
    }

    public string FileSaveFolder
    {
        get => _fileSaveFolder;
        set
        {
            if (SetProperty(ref _fileSaveFolder, value))
                PushDialogChangeToCamera(() => CurrentCamera.FileSaveFolder = value);
        }
    }

    public string FileSaveName
    {
        get => _fileSaveName;
        set
        {
            if (SetProperty(ref _fileSaveName, value))
                PushDialogChangeToCamera(() => CurrentCamera.FileSaveName = value);
        }
    }

    public FileViewModel(ASCOM.LANVENO.Camera.LocalServer.Kepler.KeplerCamera currentCamera, LanvenoProCameraViewModel parentModel) : base(currentCamera, parentModel)
    {
        BrowseForRootFolder = new RelayCommand(BrowseForRootFolderCanExecute, BrowseForRootFolderExecute);
    }

    /// <summary>
    /// Assigns through the public setters, so each value that differs from the current one is also
    /// pushed through PushDialogChangeToCamera. The format flags and file name come from
    /// ParentModel; the LDR, HDR and merged flags and the folder come from CurrentCamera.
    /// </summary>
    public override void UpdateFromCamera()
    {
        IsSaveAsBin = ParentModel.IsSaveAsBin;
        IsSaveAsRaw = ParentModel.IsSaveAsRaw;
        IsSaveAsFits = ParentModel.IsSaveAsFits;
        IsSaveLdr = CurrentCamera.IsSaveLdr;
        IsSaveHdr = CurrentCamera.IsSaveHdr;
        IsSaveMerged = CurrentCamera.IsSaveMerged;
        FileSaveFolder = CurrentCamera.FileSaveFolder;
        FileSaveName = ParentModel.FileSaveName;
    }

    /// <summary>
    /// Writes each value back to the same source it was read from in UpdateFromCamera, assigning
    /// directly rather than through PushDialogChangeToCamera. IsSaveFitsAsFloat is left out because
    /// its value is already stored on ParentModel.
    /// </summary>
    public override void UpdateToCamera()
    {
        ParentModel.IsSaveAsBin = IsSaveAsBin;
        ParentModel.IsSaveAsRaw = IsSaveAsRaw;
        ParentModel.IsSaveAsFits = IsSaveAsFits;
        CurrentCamera.IsSaveLdr = IsSaveLdr;
        CurrentCamera.IsSaveHdr = IsSaveHdr;
        CurrentCamera.IsSaveMerged = IsSaveMerged;
        CurrentCamera.FileSaveFolder = FileSaveFolder;
        ParentModel.FileSaveName = FileSaveName;
    }
    private void BrowseForRootFolderExecute()
    {
        // The using block disposes the dialog once the selection has been handled; the picker
        // opens at the current save folder.
        using (CommonOpenFileDialog dlg = new() 
        { 
            Title = "Browse for the storage folder", 
            IsFolderPicker = true,
            InitialDirectory = FileSaveFolder,
            AddToMostRecentlyUsedList = false,
            AllowNonFileSystemItems = false,
            // Default directory, when InitialDirectory is not specified.
            DefaultDirectory = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "ASCOM"),
            EnsureFileExists = true,
            EnsurePathExists = true,
            EnsureReadOnly = false,
            EnsureValidNames = true,
            Multiselect = false,
            ShowPlacesList = true 
        })
        {
            // Only an OK result changes the folder; assigning through the property pushes a
            // differing path to the camera, while cancelling keeps the old folder.
            if (dlg.ShowDialog() == CommonFileDialogResult.Ok)
            {
                FileSaveFolder = dlg.FileName;
            }
            // Runs whatever the dialog result, bringing the parent view back to the front after
            // the dialog closes.
            ParentModel.View.Activate();
        }
    }

    /// <summary>
    /// Always true, so the browse command is never disabled.
    /// </summary>
    private bool BrowseForRootFolderCanExecute() => true;
}
