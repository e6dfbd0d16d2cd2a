using RenbeNex.Application.Contracts;

namespace PelriVan;

public partial class MainPage : ContentPage
{
    private async void OnButtonClicked(object sender, EventArgs e)
    {
        if (sender is VisualElement ve && ve.IsEnabled is false)
        {
            return;
        }
        if (sender == btnDailyReport)
        {
            MFileDailyReport_Clicked(sender, EventArgs.Empty);
        }

        if (sender == btnSetup)
        {
            MFileSetup_Clicked(sender, EventArgs.Empty);
        }

        if (sender == btnLoadPatient)
        {
            MFileLoadPatient_Clicked(sender, EventArgs.Empty);
        }

        if (sender == btnNewPatient)
        {
            MFileNewPatient_Clicked(sender, EventArgs.Empty);
        }

        if (sender == btnClearSelection)
        {
            MViewClearSelection_Clicked(sender, EventArgs.Empty);
        }

        if (sender == btnNCM)
        {
            Scanner.OpenSerialScanners();

            LeaveMain();
            await Global.ShowNcmWindow();
            ReturnToMain();
            if ((Global.Patient?.PatID ?? Guid.Empty) == Guid.Empty)
            {
                Scanner.CloseSerialScanners();
            }
        }

        if ((Global.Patient?.PatID ?? Guid.Empty) != Guid.Empty)
        {
            if (sender == btnROM)
            {
                ROM.ResultCompletionSource = new TaskCompletionSource<bool>();
                await Shell.Current.GoToAsync("rom");
                await ROM.ResultCompletionSource.Task; // wait for ROM page to finish
            }

            if (sender == btnEditPatient)
            {
                MFileEditPatient_Clicked(sender, EventArgs.Empty);
            }

            if (sender == btnPatPlusAllFull)
            {
                MViewOverlayPatAll_Clicked(sender, EventArgs.Empty);
            }

            if (sender == btnPatPlusPreFull)
            {
                MViewOverlayPatPre_Clicked(sender, EventArgs.Empty);
            }

            if (sender == btnPatPlusPostFull)
            {
                MViewOverlayPatPost_Clicked(sender, EventArgs.Empty);
            }

            if (sender == btnScanUtilities)
            {
                MFileScanUtilities_Clicked(sender, EventArgs.Empty);
            }

            if (sender == btnPatPlusAll)
            {
                MainPage.SetCheckedMenuItem(mViewPre, true);
                MainPage.SetCheckedMenuItem(mViewPost, true);
                MainPage.SetCheckedMenuItem(mViewPreWhenPost, true);
                UpdateScans();
            }

            if (sender == btnPatPlusPre)
            {
                MainPage.SetCheckedMenuItem(mViewPre, true);
                MainPage.SetCheckedMenuItem(mViewPost, false);
                MainPage.SetCheckedMenuItem(mViewPreWhenPost, false);
                UpdateScans();
            }

            if (sender == btnPatPlusPost)
            {
                MainPage.SetCheckedMenuItem(mViewPre, false);
                MainPage.SetCheckedMenuItem(mViewPost, true);
                MainPage.SetCheckedMenuItem(mViewPreWhenPost, false);
                UpdateScans();
            }

            if (sender == btnPatPlusPreIfPost)
            {
                MainPage.SetCheckedMenuItem(mViewPre, false);
                MainPage.SetCheckedMenuItem(mViewPost, false);
                MainPage.SetCheckedMenuItem(mViewPreWhenPost, true);
                UpdateScans();
            }

            if (sender == btnTogglePrePost)
            {
                Guid id = await Global.API.TogglePrePost(Global.Patient?.PatID ?? Guid.Empty);
                this.InvalidateRecoupLastUpdate();
                if (id != Guid.Empty && Global.Patient != null)
                {
                    for (int i = 0; i < Global.Patient.Scans.Count; i++)
                    {
                        if (Global.Patient.Scans[i].ScanID == id)
                        {
                            Global.Patient.Scans[i].Pre = !Global.Patient.Scans[i].Pre;
                        }
                    }
                }
                Global.Patient?.Calc8Week();
                UpdateScans();
            }

            if (sender == btnEditScan)
            {
                Guid? id = null;
                if ((Global.Patient != null) && (G.Main.selectedScans.Count == 0))
                {
                    DateTime dt = DateTime.MinValue;
                    foreach (ScanClass scan in Global.Patient.Scans)
                    {
                        if (scan.ScanDateTime > dt)
                        {
                            dt = scan.ScanDateTime;
                            id = scan.ScanID;
                        }
                    }
                }
                else if (G.Main.selectedScans.Count == 1)
                {
                    id = G.Main.selectedScans[0].ScanID;
                }
                if (id != null)
                {
                    EditScan(id ?? Guid.Empty);
                }
            }

            if (sender == btnScan)
            {
                Scanner.OpenSerialScanners();
                await ShowViewScans(DisplayModes.SingleScan, Global.Settings.HomeScreenView);
            }

            if ((sender == btnFossa) || (sender == btnMCT))
            {
                if (Global.Patient is not null)
                {
                    String mode = "NCM";
                    if (sender == btnFossa)
                    {
                        mode = "Fossa";
                    }
                    else if (sender == btnMCT)
                    {
                        mode = "MCT";
                    }
                    var p = new Dictionary<string, object>()
                    {
                        ["mode"] = mode
                    };

                    LeaveMain();
                    NCMPage.NCMReturn ret = await Global.ShowNcmWindow(p);
                    ReturnToMain();
                    if (!float.IsNaN(ret.Delta))
                    {
                        var result = await this.DisplayAlertAsync("Confirmation",
                            $"Save {((sender == btnFossa) ? "Fossa" : "MCT")}?",
                            "Yes", "No");
                        if (result)
                        {
                            Global.NewScans.Add(new ScanClass());
                            Global.NewScans[^1].ScannerSerial = ret.ScannerSerial;
                            Global.NewScans[^1].ScanDateTime = DateTime.Now;
                            Global.NewScans[^1].Listing = Global.Patient.Listing;
                            Global.NewScans[^1].Composite = false;
                            Global.NewScans[^1].Data = new float[2, 0];
                            Global.NewScans[^1].Comment = "";
                            Global.NewScans[^1].Note = "";
                            Global.NewScans[^1].Pre = true;
                            Global.NewScans[^1].Pat = false;
                            if (Global.Settings.SaveMode != Global.SaveModes.AutoSave && !Global.Demo)
                            {
                                EditScanPopup ep = new(Global.NewScans[^1].ScanDateTime.ToString(), false, "", Global.Patient.Listing, Global.NewScans[^1].Pre, "", false);
                                await this.ShowPopupSafeAsync(ep);
                                if (ep.IsOkResult)
                                {
                                    Global.NewScans[^1].Note = ep.Note;
                                    Global.NewScans[^1].Listing = ep.Listing;
                                    Global.NewScans[^1].Pre = ep.Pre;
                                    Global.NewScans[^1].Comment = ep.Comment;
                                }
                            }
                            if (sender == btnFossa)
                            {
                                Global.NewScans[^1].Fossa = ret.Delta;
                                Global.NewScans[^1].MCT = float.NaN;
                            }
                            else
                            {
                                Global.NewScans[^1].Fossa = float.NaN;
                                Global.NewScans[^1].MCT = ret.Delta;
                            }
                            Global.NewScans[^1].ScannedBy = Global.Settings.UserID;
                            Global.NewScans[^1].ScanID = Global.NewScans[^1].Save();
                            int i;
                            for (i = 0; (i < Global.Patient.Scans.Count); i++)
                            {
                                if (!Global.Patient.Scans[i].Pat)
                                    break;
                            }
                            Global.Patient.Scans.Insert(i, Global.NewScans[^1]);
                            Global.NewScans.Clear();
                        }
                    }

                    UpdateScans();
                }
            }

            if (sender == btnStatType)
            {
                PelriVanStats.NextStatType();
                lStatType.Text = PelriVanStats.NameOf(Global.Settings.StatType);
                lStatType.IsVisible = btnStatType.IsVisible = Global.Settings.ShowStats;
                RedrawScans();
            }

            if (sender == btnJustShowScans)
            {
                Global.Settings.ShowLines = !Global.Settings.ShowLines;
                RedrawScans();
            }

            if (sender == btnNotes)
            {
                var popup = new NotesPopup();
                await this.ShowPopupSafeAsync(popup);
            }
        }
    }

    DataTemplate CreateRecoupSecondsCellTemplate() => new(() =>
    {
        Label label = new()
        {
            TextColor = Colors.Black,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        object? converter = Resources.TryGetValue("SecondsToTimeConverter", out var found)
            ? found
            : Application.Current?.Resources["SecondsToTimeConverter"];
        label.SetBinding(Label.TextProperty, new Binding(".", converter: converter as IValueConverter));
        label.SetBinding(Label.FontSizeProperty, new Binding("FontSize", source: DataGridRecoup));
        label.SetBinding(Label.FontFamilyProperty, new Binding("FontFamily", source: DataGridRecoup));
        return label;
    });

    static async Task<Guid> GetMigratedPatientID(Dictionary<long, Guid> patMap, Dictionary<long, OldPatient> patients, long oldPatId)
    {
        if (patMap.TryGetValue(oldPatId, out Guid known))
        {
            return known;
        }
        Guid id = Guid.Empty;
        if (patients.TryGetValue(oldPatId, out OldPatient? patient))
        {
            id = await Global.APISync.GetPatientExists(new PatientSearchDto(patient.FName, patient.LName, patient.UserId));
            if (id == Guid.Empty)
            {
                id = await Global.APISync.AddPatient(new PatientDto(
                    Guid.Empty,
                    patient.LName,
                    patient.FName,
                    patient.UserId,
                    patient.Email,
                    patient.Listing,
                    patient.Frequency,
                    patient.Diagnosis,
                    patient.Symptoms,
                    patient.ReEvalFreq,
                    patient.ReEvalDate,
                    patient.Doctor,
                    patient.Technician,
                    patient.Cssp,
                    patient.LastUpdate,
                    false
                ));
            }
        }
        patMap[oldPatId] = id;
        return id;
    }

#if WINDOWS
    void KeepScrollBarsExpanded(Microsoft.UI.Xaml.Controls.ScrollViewer sv)
    {
        void Expand()
        {
            ForceScrollBarExpanded(MainPage.FindScrollBar(sv, "VerticalScrollBar"));
            ForceScrollBarExpanded(MainPage.FindScrollBar(sv, "HorizontalScrollBar"));
        }

        sv.Loaded += (_, __) => Expand();
        sv.EffectiveViewportChanged += (_, __) => Expand();
    }
#endif
}
