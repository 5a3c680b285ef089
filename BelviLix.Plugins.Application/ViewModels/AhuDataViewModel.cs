/*
 * Writes each pdf document's base64 content to a uniquely named temporary file when an AHU is
 * assigned, and deletes those files again when the AHU is replaced or the view model is finalized.
 * The Ahu setter drives this in a fixed order: delete the old AHU's files, swap the field, then
 * create the new AHU's files. It raises change notices for both Ahu and AhuData, because AhuData
 * is computed from Ahu. AhuData then relies on the FileName that CreatePdfs stored on each
 * document to decide what a pdf row shows.
 */
using BelviLix.Plugins.Common;
using BelviLix.Plugins.Models.AHU;
using System;
using System.IO;
using Welvidor.WPFAPI.ViewModels;
using static BelviLix.Plugins.Utils;

namespace BelviLix.Plugins.Application.ViewModels
{
    public class AhuDataViewModel : VMBase
    {
        private PluginAhu currentAhuOrComponent;

        public AhuDataViewModel(PluginAhu current)
        {
            Ahu = current;
        }

        /// <summary>
        /// Runs when the object is collected, so the temporary pdfs of whatever AHU is current at
        /// that moment are removed.
        /// </summary>
        ~AhuDataViewModel()
        {
            DeletePdfs();
        }

        public PluginAhu Ahu
        {
            get => currentAhuOrComponent;
            set
            {
                // Assigning the same instance returns early, so its files are not deleted and
                // rewritten. DeletePdfs must run before the field changes, because it reads the
                // current field to find the old files.
                if (currentAhuOrComponent != value)
                {
                    DeletePdfs();
                    currentAhuOrComponent = value;
                    CreatePdfs();
                    NotifyPropertyChanged("Ahu");
                    // AhuData has no stored value, so it is announced separately to make bindings
                    // re-read it.
                    NotifyPropertyChanged("AhuData");
                }
            }
        }

        /// <summary>
        /// Rebuilt on every read. A url document shows its link, a pdf document with its file shows
        /// Open, and every document's ID becomes its description. Properties whose Visibility is
        /// "true" in any case come first, then all documents.
        /// </summary>
        public ModelProperties AhuData
        {
            get
            {
                if (Ahu != null)
                {
                    foreach (DocumentProperty document in Ahu.Documents)
                    {
                        // Both type checks ignore case. A url with empty Content, or a pdf whose
                        // FileName is empty, keeps its existing Value. For a pdf that failed to
                        // decode, that is the "Bad format" text set by CreatePdfs.
                        if (string.Compare(document.Type.ToLower(), "url") == 0 && !string.IsNullOrEmpty(document.Content))
                            document.Value = document.Content;
                        else if (string.Compare(document.Type.ToLower(), "pdf") == 0 && !string.IsNullOrEmpty(document.FileName))
                            document.Value = "Open";
                        // The description overwrites the ID on every read, so any ID a document
                        // had before is lost.
                        document.ID = document.Description;
                    }

                    // combine visible properties and documents
                    var data = new BelviLix.Plugins.Models.AHU.ModelProperties();
                    // Visibility is compared after lowering case, so "True" and "TRUE" both pass;
                    // any other text hides the property.
                    data.AddRange(Ahu.Properties.FindAll(p => p.Visibility.ToLower() == "true"));
                    data.AddRange(Ahu.Documents);
                    return data;
                }
                // Callers get null, not an empty list, while no AHU is set.
                return null;
            }

            private set
            {
            }
        }

        private void DeletePdfs()
        {
            // Without CustomerData the method returns at once and no file is touched, matching
            // CreatePdfs, which writes nothing in that case.
            if (currentAhuOrComponent == null || currentAhuOrComponent.CustomerData == null)
            {
                return;
            }
            string folder = GetApplicationTempPath(currentAhuOrComponent.CustomerData.ApplicationName);
            foreach (DocumentProperty document in currentAhuOrComponent.Documents.FindAll(d => d.Type.ToLower() == "pdf"))
            {
                try
                {
                    // Errors are swallowed so one locked file does not stop the rest. A document
                    // whose FileName was emptied by a failed create fails File.Exists and is
                    // skipped.
                    if (File.Exists(document.FileName))
                        File.Delete(document.FileName);
                }
                catch (Exception)
                {
                }
            }
        }

        private void CreatePdfs()
        {
            if (currentAhuOrComponent == null  || currentAhuOrComponent.CustomerData == null)
            {
                return;
            }

            string folder = GetApplicationTempPath(currentAhuOrComponent.CustomerData.ApplicationName);

            foreach (DocumentProperty document in currentAhuOrComponent.Documents.FindAll(d => d.Type.ToLower() == "pdf"))
            {
                try
                {
                    // A Content string that is not valid base64, or a failed write, lands in the
                    // catch below.
                    byte[] pdfBytes = Convert.FromBase64String(document.Content);
                    // The name is joined by plain concatenation, so the folder string must end
                    // with a separator for the file to go inside it.
                    string fileName = folder + Guid.NewGuid().ToString() + ".pdf";
                    File.WriteAllBytes(fileName, pdfBytes);
                    document.FileName = fileName;
                }
                catch (Exception)
                {
                    // Clearing FileName makes AhuData leave this document's "Bad format" value
                    // alone, and DeletePdfs skips it.
                    document.FileName = string.Empty;
                    document.Value = "Bad format";
                }
            }
        }
    }
}
