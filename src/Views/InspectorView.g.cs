#pragma warning disable 1591

namespace BriroLia.Views
{
    public sealed partial class InspectorView : global::Microsoft.UI.Xaml.Controls.UserControl, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private partial class InspectorView_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, IInspectorView_Bindings
        {
            private void Update_State_PrintQueueMoreText(global::System.String obj, int phase)
            {
                if((phase & -1073741823) != 0)
                {
                    global::BriroLia.Views.InspectorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj228, obj, null);
                }
            }
            private void Update_State_PrintQueueMoreVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if((phase & -1073741823) != 0)
                {
                    global::BriroLia.Views.InspectorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj228, obj);
                }
            }
            private void Update_State_VisiblePrintQueue(global::System.Collections.ObjectModel.ObservableCollection<global::BriroLia.Views.PrintQueueItem> obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_State_VisiblePrintQueue(obj);

                if((phase & -1073741823) != 0)
                {
                    global::BriroLia.Views.InspectorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj229, obj, null);
                }
            }
            private void Update_State_ClearFinishedPrintJobsVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if((phase & -1073741823) != 0)
                {
                    global::BriroLia.Views.InspectorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj243, obj);
                }
            }
            private void Update_State_LicenseBannerMessage(global::System.String obj, int phase)
            {
                if((phase & -1073741823) != 0)
                {
                    global::BriroLia.Views.InspectorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj244, obj, null);
                }
            }
            private void Update_State_LicenseActionText(global::System.String obj, int phase)
            {
                if((phase & -1073741823) != 0)
                {
                    global::BriroLia.Views.InspectorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj245, obj, null);
                }
            }
            private void Update_State_PrinterStatusLine1(global::System.String obj, int phase)
            {
                if((phase & -1073741823) != 0)
                {
                    global::BriroLia.Views.InspectorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj246, obj, null);
                }
            }
            private void Update_State_DeviceIndicatorBrush(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if((phase & -1073741823) != 0)
                {
                    global::BriroLia.Views.InspectorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Foreground(obj246, obj, null);
                    global::BriroLia.Views.InspectorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Shapes_Shape_Fill(obj248, obj, null);
                    global::BriroLia.Views.InspectorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Shapes_Shape_Fill(obj249, obj, null);
                }
            }
            private void Update_State_PrinterStatusLine2(global::System.String obj, int phase)
            {
                if((phase & -1073741823) != 0)
                {
                    global::BriroLia.Views.InspectorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj247, obj, null);
                }
            }
            private void Update_State_CanPrint(global::System.Boolean obj, int phase)
            {
                if((phase & -1073741823) != 0)
                {
                    global::BriroLia.Views.InspectorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj251, obj);
                }
            }
            private void Update_State_PrintCopies(global::System.Int32 obj, int phase)
            {
                if((phase & -1073741823) != 0)
                {
                    global::BriroLia.Views.InspectorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj254, obj.ToString(), null);
                }
            }
            private void Update_State_PrintActionTitle(global::System.String obj, int phase)
            {
                if((phase & -1073741823) != 0)
                {
                    global::BriroLia.Views.InspectorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj256, obj, null);
                }
            }
            private void UpdateTwoWay_23_IsOn()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.PackAllowsRotation = obj23.IsOn;
                    }
                }
            }
            private void UpdateTwoWay_24_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.PackMaxStickerSizeDisplay = obj24.Value;
                    }
                }
            }
            private void UpdateTwoWay_25_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.PackMaxStickerSizeDisplay = obj25.Value;
                    }
                }
            }
            private void UpdateTwoWay_28_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.StickerGapDisplay = obj28.Value;
                    }
                }
            }
            private void UpdateTwoWay_29_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.StickerGapDisplay = obj29.Value;
                    }
                }
            }
            private void UpdateTwoWay_36_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.OvercutExtensionDisplay = obj36.Value;
                    }
                }
            }
            private void UpdateTwoWay_37_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.OvercutExtensionDisplay = obj37.Value;
                    }
                }
            }
            private void UpdateTwoWay_40_IsOn()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.OvercutExteriorCorners = obj40.IsOn;
                    }
                }
            }
            private void UpdateTwoWay_42_IsOn()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.PreferTopDownPerfCutting = obj42.IsOn;
                    }
                }
            }
            private void UpdateTwoWay_44_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.PerfDashSpacingDisplay = obj44.Value;
                    }
                }
            }
            private void UpdateTwoWay_45_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.PerfDashSpacingDisplay = obj45.Value;
                    }
                }
            }
            private void UpdateTwoWay_48_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.PerfDashLengthDisplay = obj48.Value;
                    }
                }
            }
            private void UpdateTwoWay_49_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.PerfDashLengthDisplay = obj49.Value;
                    }
                }
            }
            private void UpdateTwoWay_70_SelectedItem()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.SelectedMediaOption = (global::BriroLia.Models.MediaOptionItem)obj70.SelectedItem;
                    }
                }
            }
            private void UpdateTwoWay_107_IsChecked()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.LockAspectRatio = obj107.IsChecked.Value;
                    }
                }
            }
            private void UpdateTwoWay_111_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.SelectedWDisplay = obj111.Value;
                    }
                }
            }
            private void UpdateTwoWay_112_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.SelectedHDisplay = obj112.Value;
                    }
                }
            }
            private void UpdateTwoWay_113_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.SelectedXDisplay = obj113.Value;
                    }
                }
            }
            private void UpdateTwoWay_114_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.SelectedYDisplay = obj114.Value;
                    }
                }
            }
            private void UpdateTwoWay_130_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.SelectedPeelTabLateralOffsetDisplay = obj130.Value;
                    }
                }
            }
            private void UpdateTwoWay_131_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.SelectedPeelTabLateralOffsetDisplay = obj131.Value;
                    }
                }
            }
            private void UpdateTwoWay_133_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.SelectedPeelTabRadiusDisplay = obj133.Value;
                    }
                }
            }
            private void UpdateTwoWay_134_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.SelectedPeelTabRadiusDisplay = obj134.Value;
                    }
                }
            }
            private void UpdateTwoWay_137_IsOn()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.SelectedPeelTabEnabled = obj137.IsOn;
                    }
                }
            }
            private void UpdateTwoWay_151_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.SelectedCutLayerCornerRadiusDisplay = obj151.Value;
                    }
                }
            }
            private void UpdateTwoWay_152_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.SelectedCutLayerCornerRadiusDisplay = obj152.Value;
                    }
                }
            }
            private void UpdateTwoWay_154_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.SelectedCutLayerMarginDisplay = obj154.Value;
                    }
                }
            }
            private void UpdateTwoWay_155_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.SelectedCutLayerMarginDisplay = obj155.Value;
                    }
                }
            }
            private void UpdateTwoWay_157_IsOn()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.SelectedMergeSingleOutline = obj157.IsOn;
                    }
                }
            }
            private void UpdateTwoWay_161_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.SelectedShapeInnerRatioPercent = obj161.Value;
                    }
                }
            }
            private void UpdateTwoWay_162_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.SelectedShapeInnerRatioPercent = obj162.Value;
                    }
                }
            }
            private void UpdateTwoWay_163_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.SelectedShapePoints = obj163.Value;
                    }
                }
            }
            private void UpdateTwoWay_164_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.SelectedShapePoints = obj164.Value;
                    }
                }
            }
            private void UpdateTwoWay_165_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.SelectedShapeSides = obj165.Value;
                    }
                }
            }
            private void UpdateTwoWay_166_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.SelectedShapeSides = obj166.Value;
                    }
                }
            }
            private void UpdateTwoWay_181_IsOn()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.SelectedStickerBorderBleed = obj181.IsOn;
                    }
                }
            }
            private void UpdateTwoWay_188_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.SelectedStickerBorderWidthDisplay = obj188.Value;
                    }
                }
            }
            private void UpdateTwoWay_189_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.SelectedStickerBorderWidthDisplay = obj189.Value;
                    }
                }
            }
            private void UpdateTwoWay_192_IsOn()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.SelectedStickerBackgroundFillEnabled = obj192.IsOn;
                    }
                }
            }
            private void UpdateTwoWay_197_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.ImageAdjustHue = obj197.Value;
                    }
                }
            }
            private void UpdateTwoWay_198_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.ImageAdjustHue = obj198.Value;
                    }
                }
            }
            private void UpdateTwoWay_199_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.ImageAdjustContrast = obj199.Value;
                    }
                }
            }
            private void UpdateTwoWay_200_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.ImageAdjustContrast = obj200.Value;
                    }
                }
            }
            private void UpdateTwoWay_201_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.ImageAdjustBrightness = obj201.Value;
                    }
                }
            }
            private void UpdateTwoWay_202_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.ImageAdjustBrightness = obj202.Value;
                    }
                }
            }
            private void UpdateTwoWay_203_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.ImageAdjustSaturation = obj203.Value;
                    }
                }
            }
            private void UpdateTwoWay_204_Value()
            {
                if(initialized && dataRoot != null)
                {
                    if (dataRoot.State != null)
                    {
                        dataRoot.State.ImageAdjustSaturation = obj204.Value;
                    }
                }
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2605")]
            [global::System.Diagnostics.DebuggerNonUserCode]
            private partial class InspectorView_obj1_BindingsTracking
            {
                System.WeakReference<InspectorView_obj1_Bindings> weakRefToBindingObj; 
                private AppState cache_State;
                private global::System.Collections.ObjectModel.ObservableCollection<global::BriroLia.Models.BackgroundLibraryItem> cache_State_BackgroundLibrary;
                private global::System.Collections.ObjectModel.ObservableCollection<global::BriroLia.Models.CutLayerDto> cache_State_SelectedCutLayers;
                private global::System.Collections.ObjectModel.ObservableCollection<global::BriroLia.Views.PrintQueueItem> cache_State_VisiblePrintQueue;

                public InspectorView_obj1_BindingsTracking(InspectorView_obj1_Bindings obj)
                {
                    weakRefToBindingObj = new System.WeakReference<InspectorView_obj1_Bindings>(obj);
                }

                public InspectorView_obj1_Bindings TryGetBindingObject()
                {
                    InspectorView_obj1_Bindings bindingObject = null;
                    if (weakRefToBindingObj != null)
                    {
                        weakRefToBindingObj.TryGetTarget(out bindingObject);
                        if (bindingObject == null)
                        {
                            weakRefToBindingObj = null;
                            ReleaseAllListeners();
                        }
                    }
                    return bindingObject;
                }

                public void ReleaseAllListeners()
                {
                    UpdateChildListeners_State(null);
                    UpdateChildListeners_State_BackgroundLibrary(null);
                    UpdateChildListeners_State_SelectedCutLayers(null);
                    UpdateChildListeners_State_VisiblePrintQueue(null);
                }
            }
        }
    }
}

#pragma warning restore 1591
