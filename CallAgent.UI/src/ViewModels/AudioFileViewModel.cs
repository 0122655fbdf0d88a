using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace CallAgent.UI.ViewModels
{

    public partial class AudioFileViewModel : ObservableObject
    {
        /// <summary>
        /// Deletion and renaming are handed to this owning view model, which acts on the item
        /// passed to it.
        /// </summary>
        private readonly AudioManagementViewModel _parent;
        private readonly ILogger? _logger;

        public AudioFileViewModel(AudioManagementViewModel parent, ILogger? logger = null)
        {
            _parent = parent;
            _logger = logger;
        }

        /// <summary>
        /// The toolkit generates public change-notifying properties from these fields, such as
        /// FileName from _fileName, for the view to bind to.
        /// </summary>
        [ObservableProperty] private string _fileName;
        [ObservableProperty] private string _filePath;
        [ObservableProperty] private string _duration;
        [ObservableProperty] private string _fileSizeDisplay;
        [ObservableProperty] private DateTime _createdAt;

        [RelayCommand]
        private async Task Delete()
        {
            // Passes this item as the command parameter and awaits the owner's asynchronous
            // delete, so DeleteCommand finishes only after it does.
            await _parent.DeleteSoundCommand.ExecuteAsync(this);
        }

        [RelayCommand]
        private void Rename()
        {
            _parent.RenameSound(this);
        }
    }
}
