#pragma warning disable 1591


namespace CaldeTo.Views.Files
{
    /// <summary>
    /// FilesPage.
    /// </summary>
    public sealed partial class FilesPage : global::Microsoft.UI.Xaml.Controls.Page, 
        global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private partial class FilesPage_obj3_Bindings :
            global::Microsoft.UI.Xaml.IDataTemplateExtension,
            global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent,
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            IFilesPage_Bindings
        {
            private partial class FilesPage_obj3_BindingsTracking
            {
                public global::CaldeTo.Views.Files.FilesPage.FilesPage_obj3_Bindings TryGetBindingObject()
                {
                    FilesPage_obj3_Bindings bindingObject = null;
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
                    UpdateChildListeners_((global::CaldeTo.Views.Files.FileRow)null);
                }

                public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    FilesPage_obj3_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propertyName = e.PropertyName;
                        global::CaldeTo.Views.Files.FileRow dataRoot = sender as global::CaldeTo.Views.Files.FileRow;
                        if (string.IsNullOrEmpty(propertyName))
                        {
                            if ((dataRoot != null))
                            {
                                bindings.Update_Name(dataRoot.Name, DATA_CHANGED);
                                bindings.Update_TileBackground(dataRoot.TileBackground, DATA_CHANGED);
                                bindings.Update_NameBackground(dataRoot.NameBackground, DATA_CHANGED);
                                bindings.Update_MiddleName(dataRoot.MiddleName, DATA_CHANGED);
                                bindings.Update_NameForeground(dataRoot.NameForeground, DATA_CHANGED);
                                bindings.Update_ThumbVisibility(dataRoot.ThumbVisibility, DATA_CHANGED);
                                bindings.Update_IconVisibility(dataRoot.IconVisibility, DATA_CHANGED);
                                bindings.Update_LargeIcon(dataRoot.LargeIcon, DATA_CHANGED);
                                bindings.Update_SyncVisibility(dataRoot.SyncVisibility, DATA_CHANGED);
                                bindings.Update_SyncTooltip(dataRoot.SyncTooltip, DATA_CHANGED);
                                bindings.Update_BackupVisibility(dataRoot.BackupVisibility, DATA_CHANGED);
                                bindings.Update_BackupGlyph(dataRoot.BackupGlyph, DATA_CHANGED);
                                bindings.Update_VideoBadgeVisibility(dataRoot.VideoBadgeVisibility, DATA_CHANGED);
                                bindings.Update_ThumbPlaceholderVisibility(dataRoot.ThumbPlaceholderVisibility, DATA_CHANGED);
                                bindings.Update_Thumbnail(dataRoot.Thumbnail, DATA_CHANGED);
                                bindings.Update_MediaGlyph(dataRoot.MediaGlyph, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            switch (propertyName)
                            {
                                case "Name":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_Name(dataRoot.Name, DATA_CHANGED);
                                    }
                                    break;
                                case "TileBackground":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_TileBackground(dataRoot.TileBackground, DATA_CHANGED);
                                    }
                                    break;
                                case "NameBackground":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_NameBackground(dataRoot.NameBackground, DATA_CHANGED);
                                    }
                                    break;
                                case "MiddleName":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_MiddleName(dataRoot.MiddleName, DATA_CHANGED);
                                    }
                                    break;
                                case "NameForeground":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_NameForeground(dataRoot.NameForeground, DATA_CHANGED);
                                    }
                                    break;
                                case "ThumbVisibility":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_ThumbVisibility(dataRoot.ThumbVisibility, DATA_CHANGED);
                                    }
                                    break;
                                case "IconVisibility":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_IconVisibility(dataRoot.IconVisibility, DATA_CHANGED);
                                    }
                                    break;
                                case "LargeIcon":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_LargeIcon(dataRoot.LargeIcon, DATA_CHANGED);
                                    }
                                    break;
                                case "SyncVisibility":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_SyncVisibility(dataRoot.SyncVisibility, DATA_CHANGED);
                                    }
                                    break;
                                case "SyncTooltip":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_SyncTooltip(dataRoot.SyncTooltip, DATA_CHANGED);
                                    }
                                    break;
                                case "BackupVisibility":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_BackupVisibility(dataRoot.BackupVisibility, DATA_CHANGED);
                                    }
                                    break;
                                case "BackupGlyph":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_BackupGlyph(dataRoot.BackupGlyph, DATA_CHANGED);
                                    }
                                    break;
                                case "VideoBadgeVisibility":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_VideoBadgeVisibility(dataRoot.VideoBadgeVisibility, DATA_CHANGED);
                                    }
                                    break;
                                case "ThumbPlaceholderVisibility":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_ThumbPlaceholderVisibility(dataRoot.ThumbPlaceholderVisibility, DATA_CHANGED);
                                    }
                                    break;
                                case "Thumbnail":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_Thumbnail(dataRoot.Thumbnail, DATA_CHANGED);
                                    }
                                    break;
                                case "MediaGlyph":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_MediaGlyph(dataRoot.MediaGlyph, DATA_CHANGED);
                                    }
                                    break;
                            }
                        }
                    }
                }

                public void UpdateChildListeners_(global::CaldeTo.Views.Files.FileRow obj)
                {
                    FilesPage_obj3_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        if (bindings.dataRoot != null)
                        {
                            bindings.dataRoot.PropertyChanged -= PropertyChanged_;
                        }

                        if (obj != null)
                        {
                            bindings.dataRoot = obj;
                            obj.PropertyChanged += PropertyChanged_;
                        }
                    }
                }
            };


        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2609")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IDataTemplateExtension")]
        [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.CaldeToVtableClasses.CaldeTo_Views_Files_FilesPage_FilesPage_obj3_BindingsWinRTTypeDetails))]
        private class FilesPage_obj19_Bindings :
            global::Microsoft.UI.Xaml.IDataTemplateExtension,
            global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent,
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            IFilesPage_Bindings
        {
            private global::CaldeTo.Views.Files.FileRow dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            private bool removedDataContextHandler = false;

            private global::System.WeakReference obj19;
            private global::Microsoft.UI.Xaml.Controls.ColumnDefinition obj20;
            private global::Microsoft.UI.Xaml.Controls.ColumnDefinition obj21;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj22;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj23;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj24;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj25;
            private global::CaldeTo.Views.Files.SyncStatusGlyph obj26;
            private global::Microsoft.UI.Xaml.Controls.Border obj27;
            private global::Microsoft.UI.Xaml.Controls.Image obj28;
            private global::Microsoft.UI.Xaml.Controls.Grid obj29;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj30;
            private global::Microsoft.UI.Xaml.Controls.Image obj31;
            private global::Microsoft.UI.Xaml.Controls.Grid obj32;
            private global::Microsoft.UI.Xaml.Controls.Image obj33;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj34;

            private FilesPage_obj19_BindingsTracking bindingsTracking;

            public FilesPage_obj19_Bindings()
            {
                bindingsTracking = new global::CaldeTo.Views.Files.FilesPage.FilesPage_obj19_Bindings.FilesPage_obj19_BindingsTracking(this);
            }

            public void Connect(int connectionId, object target)
            {
                switch(connectionId)
                {
                    case 19:
                        this.obj19 = new global::System.WeakReference(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target));
                        break;
                    case 20:
                        this.obj20 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
                        break;
                    case 21:
                        this.obj21 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
                        break;
                    case 22:
                        this.obj22 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 23:
                        this.obj23 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 24:
                        this.obj24 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 25:
                        this.obj25 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 26:
                        this.obj26 = global::WinRT.CastExtensions.As<global::CaldeTo.Views.Files.SyncStatusGlyph>(target);
                        break;
                    case 27:
                        this.obj27 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 28:
                        this.obj28 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                        break;
                    case 29:
                        this.obj29 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                        break;
                    case 30:
                        this.obj30 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                        break;
                    case 31:
                        this.obj31 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                        break;
                    case 32:
                        this.obj32 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                        break;
                    case 33:
                        this.obj33 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                        break;
                    case 34:
                        this.obj34 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                        break;
                    default:
                        break;
                }
            }


            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2609")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
                return returnValue;
            }

            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if(SetDataRoot(args.NewValue))
                {
                    Update();
                } 
            }

            public bool ProcessBinding(uint phase)
            {
                return false;
            }

            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out nextPhase);
                return nextPhase;
            }

            public void ResetTemplate()
            {
                Recycle();
            }

           
            public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
               if (phase == 0)
                {
                    nextPhase = -1;
                    this.SetDataRoot(item);

                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        var element = this.obj19.Target as global::Microsoft.UI.Xaml.Controls.Grid;
                        if (element != null)
                        {
                            element.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }
                this.Update_(global::WinRT.CastExtensions.As<global::CaldeTo.Views.Files.FileRow>(item), 1 << (int)phase);
            }

            public void Recycle()
            {
                bindingsTracking.ReleaseAllListeners();
                return;
            }
            

            
            // Update all of the DependencyProperty based bindings
            public void Initialize()
            {
                if (!initialized)
                {
                  
                    Update();
                }
            }
            
            // Update all of the DependencyProperty based bindings
            public void Update()
            {
                this.Update_(dataRoot, NOT_PHASED);
                initialized = true;
            }

            public void StopTracking()
            {
                bindingsTracking.ReleaseAllListeners();
                this.initialized = false;
            }

            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }



            public bool SetDataRoot(object newDataRoot)
            {
                bindingsTracking.ReleaseAllListeners();
                if (newDataRoot != null)
                {
                    this.dataRoot = global::WinRT.CastExtensions.As<global::CaldeTo.Views.Files.FileRow>(newDataRoot);
                    return true;
                }
                return false;
            }

            private void Update_(global::CaldeTo.Views.Files.FileRow obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_(obj);
                if(obj != null)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        this.Update_Columns(obj.Columns, phase);
                        this.Update_SizeText(obj.SizeText, phase);
                        this.Update_SecondaryOpacity(obj.SecondaryOpacity, phase);
                        this.Update_ModifiedText(obj.ModifiedText, phase);
                        this.Update_KindText(obj.KindText, phase);
                        this.Update_ContentTypeTooltip(obj.ContentTypeTooltip, phase);
                        this.Update_Name(obj.Name, phase);
                        this.Update_SyncSource(obj.SyncSource, phase);
                        this.Update_ThumbVisibility(obj.ThumbVisibility, phase);
                        this.Update_IconVisibility(obj.IconVisibility, phase);
                        this.Update_Icon(obj.Icon, phase);
                        this.Update_SyncVisibility(obj.SyncVisibility, phase);
                        this.Update_SyncTooltip(obj.SyncTooltip, phase);
                        this.Update_BackupVisibility(obj.BackupVisibility, phase);
                        this.Update_BackupGlyph(obj.BackupGlyph, phase);
                        this.Update_ThumbPlaceholderVisibility(obj.ThumbPlaceholderVisibility, phase);
                        this.Update_Thumbnail(obj.Thumbnail, phase);
                        this.Update_MediaGlyph(obj.MediaGlyph, phase);
                    }
                }
            }
            private void Update_Columns(global::CaldeTo.Views.Files.FilesColumns obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_Columns(obj);
                if(obj != null)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        this.Update_Columns_Name(obj.Name, phase);
                        this.Update_Columns_Kind(obj.Kind, phase);
                    }
                }
            }
            private void Update_Columns_Name(global::Microsoft.UI.Xaml.GridLength obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::CaldeTo.Views.Files.FilesPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ColumnDefinition_Width(this.obj20, obj);
                }
            }
            private void Update_Columns_Kind(global::Microsoft.UI.Xaml.GridLength obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::CaldeTo.Views.Files.FilesPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ColumnDefinition_Width(this.obj21, obj);
                }
            }
            private void Update_SizeText(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::CaldeTo.Views.Files.FilesPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj22, obj, null);
                }
            }
            private void Update_SecondaryOpacity(double obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::CaldeTo.Views.Files.FilesPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Opacity(this.obj22, obj);
                    global::CaldeTo.Views.Files.FilesPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Opacity(this.obj23, obj);
                    global::CaldeTo.Views.Files.FilesPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Opacity(this.obj24, obj);
                }
            }
            private void Update_ModifiedText(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::CaldeTo.Views.Files.FilesPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj23, obj, null);
                }
            }
            private void Update_KindText(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::CaldeTo.Views.Files.FilesPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj24, obj, null);
                }
            }
            private void Update_ContentTypeTooltip(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::CaldeTo.Views.Files.FilesPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj24, obj, null);
                }
            }
            private void Update_Name(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::CaldeTo.Views.Files.FilesPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj25, obj, null);
                }
            }
            private void Update_SyncSource(global::CaldeTo.Views.Files.SyncFolderInfo obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::CaldeTo.Views.Files.FilesPage.XamlBindingSetters.Set_CaldeTo_Views_Files_SyncStatusGlyph_Info(this.obj26, obj, null);
                }
            }
            private void Update_ThumbVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::CaldeTo.Views.Files.FilesPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj27, obj);
                }
            }
            private void Update_IconVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::CaldeTo.Views.Files.FilesPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj28, obj);
                }
            }
            private void Update_Icon(global::Microsoft.UI.Xaml.Media.ImageSource obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::CaldeTo.Views.Files.FilesPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Image_Source(this.obj28, obj, null);
                    global::CaldeTo.Views.Files.FilesPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Image_Source(this.obj31, obj, null);
                }
            }
            private void Update_SyncVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::CaldeTo.Views.Files.FilesPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj29, obj);
                }
            }
            private void Update_SyncTooltip(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::CaldeTo.Views.Files.FilesPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj29, obj, null);
                }
            }
            private void Update_BackupVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::CaldeTo.Views.Files.FilesPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj30, obj);
                }
            }
            private void Update_BackupGlyph(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::CaldeTo.Views.Files.FilesPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(this.obj30, obj, null);
                }
            }
            private void Update_ThumbPlaceholderVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::CaldeTo.Views.Files.FilesPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj32, obj);
                }
            }
            private void Update_Thumbnail(global::Microsoft.UI.Xaml.Media.ImageSource obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::CaldeTo.Views.Files.FilesPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Image_Source(this.obj33, obj, null);
                }
            }
            private void Update_MediaGlyph(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::CaldeTo.Views.Files.FilesPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(this.obj34, obj, null);
                }
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2609")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            private class FilesPage_obj19_BindingsTracking
            {
                private global::System.WeakReference<FilesPage_obj19_Bindings> weakRefToBindingObj; 

                public FilesPage_obj19_BindingsTracking(FilesPage_obj19_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<FilesPage_obj19_Bindings>(obj);
                }

                public global::CaldeTo.Views.Files.FilesPage.FilesPage_obj19_Bindings TryGetBindingObject()
                {
                    FilesPage_obj19_Bindings bindingObject = null;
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
                    UpdateChildListeners_((global::CaldeTo.Views.Files.FileRow)null);
                    UpdateChildListeners_Columns((global::CaldeTo.Views.Files.FilesColumns)null);
                }

                public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    FilesPage_obj19_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propertyName = e.PropertyName;
                        global::CaldeTo.Views.Files.FileRow dataRoot = sender as global::CaldeTo.Views.Files.FileRow;
                        if (string.IsNullOrEmpty(propertyName))
                        {
                            if ((dataRoot != null))
                            {
                                bindings.Update_Columns(dataRoot.Columns, DATA_CHANGED);
                                bindings.Update_SizeText(dataRoot.SizeText, DATA_CHANGED);
                                bindings.Update_SecondaryOpacity(dataRoot.SecondaryOpacity, DATA_CHANGED);
                                bindings.Update_ModifiedText(dataRoot.ModifiedText, DATA_CHANGED);
                                bindings.Update_KindText(dataRoot.KindText, DATA_CHANGED);
                                bindings.Update_ContentTypeTooltip(dataRoot.ContentTypeTooltip, DATA_CHANGED);
                                bindings.Update_Name(dataRoot.Name, DATA_CHANGED);
                                bindings.Update_SyncSource(dataRoot.SyncSource, DATA_CHANGED);
                                bindings.Update_ThumbVisibility(dataRoot.ThumbVisibility, DATA_CHANGED);
                                bindings.Update_IconVisibility(dataRoot.IconVisibility, DATA_CHANGED);
                                bindings.Update_Icon(dataRoot.Icon, DATA_CHANGED);
                                bindings.Update_SyncVisibility(dataRoot.SyncVisibility, DATA_CHANGED);
                                bindings.Update_SyncTooltip(dataRoot.SyncTooltip, DATA_CHANGED);
                                bindings.Update_BackupVisibility(dataRoot.BackupVisibility, DATA_CHANGED);
                                bindings.Update_BackupGlyph(dataRoot.BackupGlyph, DATA_CHANGED);
                                bindings.Update_ThumbPlaceholderVisibility(dataRoot.ThumbPlaceholderVisibility, DATA_CHANGED);
                                bindings.Update_Thumbnail(dataRoot.Thumbnail, DATA_CHANGED);
                                bindings.Update_MediaGlyph(dataRoot.MediaGlyph, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            switch (propertyName)
                            {
                                case "Columns":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_Columns(dataRoot.Columns, DATA_CHANGED);
                                    }
                                    break;
                                case "SizeText":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_SizeText(dataRoot.SizeText, DATA_CHANGED);
                                    }
                                    break;
                                case "SecondaryOpacity":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_SecondaryOpacity(dataRoot.SecondaryOpacity, DATA_CHANGED);
                                    }
                                    break;
                                case "ModifiedText":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_ModifiedText(dataRoot.ModifiedText, DATA_CHANGED);
                                    }
                                    break;
                                case "KindText":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_KindText(dataRoot.KindText, DATA_CHANGED);
                                    }
                                    break;
                                case "ContentTypeTooltip":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_ContentTypeTooltip(dataRoot.ContentTypeTooltip, DATA_CHANGED);
                                    }
                                    break;
                                case "Name":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_Name(dataRoot.Name, DATA_CHANGED);
                                    }
                                    break;
                                case "SyncSource":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_SyncSource(dataRoot.SyncSource, DATA_CHANGED);
                                    }
                                    break;
                                case "ThumbVisibility":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_ThumbVisibility(dataRoot.ThumbVisibility, DATA_CHANGED);
                                    }
                                    break;
                                case "IconVisibility":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_IconVisibility(dataRoot.IconVisibility, DATA_CHANGED);
                                    }
                                    break;
                                case "Icon":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_Icon(dataRoot.Icon, DATA_CHANGED);
                                    }
                                    break;
                                case "SyncVisibility":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_SyncVisibility(dataRoot.SyncVisibility, DATA_CHANGED);
                                    }
                                    break;
                                case "SyncTooltip":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_SyncTooltip(dataRoot.SyncTooltip, DATA_CHANGED);
                                    }
                                    break;
                                case "BackupVisibility":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_BackupVisibility(dataRoot.BackupVisibility, DATA_CHANGED);
                                    }
                                    break;
                                case "BackupGlyph":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_BackupGlyph(dataRoot.BackupGlyph, DATA_CHANGED);
                                    }
                                    break;
                                case "ThumbPlaceholderVisibility":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_ThumbPlaceholderVisibility(dataRoot.ThumbPlaceholderVisibility, DATA_CHANGED);
                                    }
                                    break;
                                case "Thumbnail":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_Thumbnail(dataRoot.Thumbnail, DATA_CHANGED);
                                    }
                                    break;
                                case "MediaGlyph":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_MediaGlyph(dataRoot.MediaGlyph, DATA_CHANGED);
                                    }
                                    break;
                            }
                        }
                    }
                }

                public void UpdateChildListeners_(global::CaldeTo.Views.Files.FileRow obj)
                {
                    FilesPage_obj19_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        if (bindings.dataRoot != null)
                        {
                            bindings.dataRoot.PropertyChanged -= PropertyChanged_;
                        }

                        if (obj != null)
                        {
                            bindings.dataRoot = obj;
                            obj.PropertyChanged += PropertyChanged_;
                        }
                    }
                }

                private global::CaldeTo.Views.Files.FilesColumns cache_Columns = null;
                public void PropertyChanged_Columns(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    FilesPage_obj19_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propertyName = e.PropertyName;
                        global::CaldeTo.Views.Files.FilesColumns dataRoot = sender as global::CaldeTo.Views.Files.FilesColumns;
                        if (string.IsNullOrEmpty(propertyName))
                        {
                            if ((dataRoot != null))
                            {
                                bindings.Update_Columns_Name(dataRoot.Name, DATA_CHANGED);
                                bindings.Update_Columns_Kind(dataRoot.Kind, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            switch (propertyName)
                            {
                                case "Name":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_Columns_Name(dataRoot.Name, DATA_CHANGED);
                                    }
                                    break;
                                case "Kind":
                                    if ((dataRoot != null))
                                    {
                                        bindings.Update_Columns_Kind(dataRoot.Kind, DATA_CHANGED);
                                    }
                                    break;
                            }
                        }
                    }
                }

                public void UpdateChildListeners_Columns(global::CaldeTo.Views.Files.FilesColumns obj)
                {
                    if (obj != cache_Columns)
                    {
                        if (cache_Columns != null)
                        {
                            cache_Columns.PropertyChanged -= PropertyChanged_Columns;
                            cache_Columns = null;
                        }

                        if (obj != null)
                        {
                            cache_Columns = obj;
                            obj.PropertyChanged += PropertyChanged_Columns;
                        }
                    }
                }
            };


        }

    }
}




#pragma warning restore 1591
