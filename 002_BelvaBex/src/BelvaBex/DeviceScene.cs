using System.Collections.Generic;
using System.ComponentModel;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using System.IO;
using System;

namespace BelvaBex
{
    /// <summary>
    /// Scene of certain device
    /// </summary>
    public class DeviceScene
    {
        /// <summary>
        /// Resolved once per process, when the type is first used; every scene image is kept in
        /// this one folder.
        /// </summary>
        private static string _imagePath = System.IO.Path.Combine(Scenes.GetAppFolderPath(), "images");

        /// <summary>
        /// Gets or sets ID of the scene
        /// </summary>
        private int _ID;
        public int ID
        {
            get { return _ID; }
            set { _ID = value; }
        }
        /// <summary>
        /// Gets or sets the name of the scene
        /// </summary>
        [DisplayName("Name")]
        [Description("A name for the scene")]
        [PropertyOrder(0)]
        public string Name { set; get; }

        private bool _isVisible;    //record user defined visible state
        public bool isVisible
        {
            get { return _isVisible; }
            set { _isVisible = value; }
        }

        public string ImageFile {  get
            {
                //pull the full name from the saved member, stored as a fileinfo
                if (_imageInfo != null) return _imageInfo.FullName;
                return String.Empty;
            }
            set
            {
                // Null and empty both clear the image through ImageInfo = null.
                if (value != null && value != String.Empty)
                {
                    string newImageDataString = value;
                    //make sure there's a path on it- if not redirect to the images path
                    if (Path.GetDirectoryName(value) == String.Empty)
                    {
                        // A bare file name such as "a.png" is taken to be in the images folder,
                        // giving <app folder>\images\a.png.
                        newImageDataString = Path.Combine(_imagePath, value);
                    }
                    // Routing through ImageInfo applies the existence check and the copy into the
                    // images folder.
                    ImageInfo = new FileInfo(newImageDataString);
                    return;
                }
                ImageInfo = null;
            }
        }

        private FileInfo _imageInfo;            //the hidden, not Jsonized, image memory referance
        /// <summary>
        /// the image to be shown for the scene
        /// </summary>
        [DisplayName("Image")]
        [Description("The image which is used in the CoverFlow window")]
        [PropertyOrder(1)]
        public FileInfo ImageInfo
        {
            get { return _imageInfo; }
            set
            {
                // A file that does not exist clears the image, so a name from saved data whose
                // file is gone loads as no image.
                if (value != null && value.Exists)
                {
                    try
                    {   //get new info
                        // The stored info always points into the images folder under the source's
                        // bare name, even if the copy below fails.
                        _imageInfo = new FileInfo(Path.Combine(_imagePath, value.Name));
                        // The copy is skipped when the source already lies in the images folder;
                        // overwrite is true, so a different file with the same name replaces the
                        // existing one.
                        if (value.FullName != _imageInfo.FullName) { value.CopyTo(Path.Combine(_imagePath, value.Name), true); }
                    }
                    catch (Exception) { }
                    
                }
                else
                {
                    _imageInfo = null;
                }
            }
        }
        /// <summary>
        /// Gets or sets the remark of the scene
        /// </summary>
        [DisplayName("Remark")]
        [Description("A remark for the scene")]
        [PropertyOrder(4)]
        public string Remark { get; set; }
        /// <summary>
        /// Constructor of Scene
        /// </summary>
        /// <param name="_id">ID of the scene</param>
        /// <param name="_name">name of the scene</param>
        public DeviceScene(int _id, string _name)
        {
            this._ID = _id;
            this.Name = _name;
            //for id <= 3, it is a background scene
            if (_id <= 3)
            {
                // IDs of 3 or less, zero and negatives included, start visible; all higher IDs
                // start hidden until isVisible is set.
                _isVisible = true;
            }
            else
            {
                _isVisible = false;
            }
        }


    }
}
