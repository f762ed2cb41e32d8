/*
 * Holds the file-saving options of a settings tab: output formats, which of the low, high and
 * merged images to save, and the target folder and name. UpdateFromCamera copies these in from the
 * parent model and the camera, and UpdateToCamera writes them back to the same places, so edits
 * stay local until then. IsSaveFitsAsFloat is the exception and passes straight through to the
 * parent. BrowseForRootFolder lets the user pick the folder in a folder dialog.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.IO;
using System.Windows.Input;

namespace ASCOM.LANVENO.Kepler.UI.ViewModels
{
  using System.Diagnostics.CodeAnalysis;

  public class FileViewModel : TabViewModelBase
  {
    #region Variables

    private bool _isIsSaveAsRaw;
    private bool _isIsSaveAsBin;
    private bool _isIsSaveAsFits;

    private bool _isSaveLdr;
    private bool _isSaveHdr;
    private bool _isSaveMerged;
    private string _fileSaveFolder;
    private string _fileSaveName;

    #endregion Variables

    #region Properties

    public ICommand BrowseForRootFolder { get; }

    public bool IsSaveAsRaw
    {
      get => _isIsSaveAsRaw;
      set => SetProperty(ref _isIsSaveAsRaw, value);
    }

    public bool IsSaveAsBin
    {
      get => _isIsSaveAsBin;
      set => SetProperty(ref _isIsSaveAsBin, value);
    }

    public bool IsSaveAsFits
    {
      get => _isIsSaveAsFits;
      set => SetProperty(ref _isIsSaveAsFits, value);
    }

    /// <summary>
    /// Reads and writes the parent model directly, with no local copy and no SetProperty call here.
    /// </summary>
    public bool IsSaveFitsAsFloat
    {
      get => ParentModel.IsSaveFitsAsFloat;
      set => ParentModel.IsSaveFitsAsFloat = value;
    }

    public bool IsSaveLdr
    {
      get => _isSaveLdr;
      set => SetProperty(ref _isSaveLdr, value);
    }

    public bool IsSaveHdr
    {
      get => _isSaveHdr;
      set => SetProperty(ref _isSaveHdr, value);
    }

    public bool IsSaveMerged
    {
      get => _isSaveMerged;
      set => SetProperty(ref _isSaveMerged, value);
    }

    public string FileSaveFolder
    {
      get => _fileSaveFolder;
      set => SetProperty(ref _fileSaveFolder, value);
    }

    public string FileSaveName
    {
      get => _fileSaveName;
      set=> SetProperty(ref _fileSaveName, value);
    }

    #endregion Properties

    #region Constructor

    public FileViewModel(Camera currentCamera, LanvenoProCameraViewModel parentModel) : base(currentCamera, parentModel)
    {
      BrowseForRootFolder = new RelayCommand(BrowseForRootFolderCanExecute, BrowseForRootFolderExecute);
    }

    #endregion Constructor

    #region Methods

    /// <summary>
    /// The raw, bin and FITS flags and the file name live on the parent model, while the LDR, HDR
    /// and merged flags and the folder live on the camera.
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

    /// <summary>
    /// A chosen folder only updates FileSaveFolder and reaches the camera on the next
    /// UpdateToCamera. The parent view is reactivated whether or not the dialog was confirmed.
    /// </summary>
    private void BrowseForRootFolderExecute()
    {
      using (var dialog = new CommonOpenFileDialog
      {
        Title = @"Browse for the storage folder",
        IsFolderPicker = true,
        InitialDirectory = FileSaveFolder,
        AddToMostRecentlyUsedList = false,
        AllowNonFileSystemItems = false,
        DefaultDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),"ASCOM"),
        EnsureFileExists = true,
        EnsurePathExists = true,
        EnsureReadOnly = false,
        EnsureValidNames = true,
        Multiselect = false,
        ShowPlacesList = true
      })
      {
        if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
        {
          FileSaveFolder = dialog.FileName;
        }

        ParentModel.View.Activate();
      }
    }

    /// <summary>
    /// Browsing is always available.
    /// </summary>
    private bool BrowseForRootFolderCanExecute() => true;

    #endregion Methods
    
  }
}
