/*
 * User control that shows an image loaded from an isolated-storage path. ImageIsoPath is a
 * bindable dependency property. Changing it raises PropertyChanged for DynamicImage, so anything
 * bound to DynamicImage reads it again. Each read opens and decodes the file anew.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using PodcastPlayer.Common.IsolatedStorage;

namespace PodcastPlayer.UserControls
{
    public partial class ImageControl : UserControl, INotifyPropertyChanged
    {
        public ImageControl()
        {
            InitializeComponent();
        }

        public BitmapImage DynamicImage
        {
            get
            {

                // A new image is built on every read and never cached. An empty path, a missing
                // file, or any error while opening or decoding gives null, so nothing is shown.
                if (!string.IsNullOrEmpty(ImageIsoPath))
                {
                    BitmapImage dynamicImage = new BitmapImage();
                    using (var isoFile = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        try
                        {
                            using (var isoFileStream = isoFile.OpenFile(ImageIsoPath, FileMode.Open))
                            {
                                dynamicImage.SetSource(isoFileStream);
                                return dynamicImage;
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }
                }

                return null;

            }
        }

        /// <summary>
        /// Defaults to an empty string, so DynamicImage is null until a path is set; every change
        /// runs OnImageIsoPathChanged.
        /// </summary>
        public static readonly DependencyProperty ImageIsoPathProperty =
        DependencyProperty.Register("ImageIsoPath", typeof(string), typeof(ImageControl),
        new PropertyMetadata("", OnImageIsoPathChanged));

        public string ImageIsoPath
        {
            get
            {
                return (string)GetValue(ImageIsoPathProperty);
            }
            set
            {
                SetValue(ImageIsoPathProperty, value);
            }
        }

        /// <summary>
        /// Dependency property callbacks are static, so this forwards the change to the control
        /// instance whose value changed.
        /// </summary>
        private static void OnImageIsoPathChanged(DependencyObject d,
        DependencyPropertyChangedEventArgs e)
        {
            (d as ImageControl).OnImageIsoPathChanged(e);
        }

        private void OnImageIsoPathChanged(DependencyPropertyChangedEventArgs e)
        {
            RaisePropChanged("DynamicImage");
        }

        /// <summary>
        /// Defaults to true and has no change callback, so it only stores the value for bindings to
        /// read.
        /// </summary>
        public static readonly DependencyProperty ImageVisibleProperty =
        DependencyProperty.Register("ImageVisible", typeof(bool), typeof(ImageControl),
        new PropertyMetadata(true));

        public bool ImageVisible
        {
            get
            {
                return (bool)GetValue(ImageVisibleProperty);
            }
            set
            {
                SetValue(ImageVisibleProperty, value);
            }
        }

        private void RaisePropChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
