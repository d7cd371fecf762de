/*
 * Prepares the form state for creating a layer from an imported file and turns it into a LayerEdit
 * request. The constructor takes a default name from the file name, guesses the geometry type from
 * the table's cells, picks a title field from the column types and preselects the cluster already
 * chosen in the change-cluster service. Bindable properties hold the user's edits and raise change
 * notifications. Geometry type and layer type also re-raise the flags derived from them. Callers
 * check IsValid, then call GetLayerCreate, which adds geometry and style only for the LAYER system
 * code.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using CerebellumRestLib.Models;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Models;
using CerebellumRestLib.Queries.Providers.Abstract;
using IxleZo.Services.ChangeClusterServices;
using IxleZo.Tools;
using IxleZo.ViewModels;
using DynamicData;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using UserRole = CerebellumRestLib.Models.Enums.UserRole;

namespace IxleZo.LayersDataEdit.Models
{
    internal class LayerCreateM : ViewModelBase
    {
        private readonly IEnumerable<LayerGroup> _layerGroups;
        private readonly IEnumerable<string> _geomTypes;
        private readonly IEnumerable<string> _fields;
        private readonly IEnumerable<Cluster> _clusters;
        /// <summary>
        /// Used once, in the constructor, to load _user, which UserInCluster reads.
        /// </summary>
        private readonly ICurrentUserProvider _currentUserProvider;
        private string _layerName;
        private LayerGroup _selectGroup;
        private string _geomType;
        private LayerStyleM _layerStyleM;
        private string _titleField;
        private Cluster _selectedCluster;
        private User _user;
        private SystemCode _layerType;

        public LayerCreateM(IEnumerable<LayerGroup> layerGroups, string layerName, DataTable dataTable,
            IEnumerable<string> fields, List<string> dataTypes, IEnumerable<Cluster> clusters, ICurrentUserProvider currentUserProvider, IChangeClusterServices selectedCluster)
        {
            _layerGroups = layerGroups;
            _fields = fields;
            _clusters = clusters;
            _currentUserProvider = currentUserProvider;
            // If no cluster is chosen, or none of the given clusters has the chosen Id,
            // _selectedCluster stays null and GetLayerCreate sends a null ClusterId.
            if (selectedCluster.Cluster != null)
            {
                
                _selectedCluster = _clusters.FirstOrDefault(c => c.Id == selectedCluster.Cluster.Id);
            }
            
            SetLayerSystemCodes();
            
            var fileInfo = new FileInfo(layerName);

            // Drops the extension from the file name, so "C:\data\roads.csv" becomes "roads".
            LayerName = string.IsNullOrEmpty(fileInfo.Extension)
                ? fileInfo.Name
                : fileInfo.Name.Replace(fileInfo.Extension, "");
            _geomTypes = new List<string> { "Point", "Line", "Polygon" };
            var selectGeomType = GetGeomType(dataTable);
            SelectGeomType = _geomTypes.FirstOrDefault(w => w.Equals(selectGeomType));

            // GetGeomType returns "" when no cell looks like geometry, and that matches no entry,
            // so the form falls back to "Point", the first type.
            if (string.IsNullOrWhiteSpace(SelectGeomType))
            {
                SelectGeomType = _geomTypes.FirstOrDefault();
            }

            // Assumes dataTypes and fields are parallel lists: with types ["int","string"] and
            // fields ["id","name"], the first "string" is at index 1 and TitleField becomes
            // "name". With no string column, TitleField stays null.
            var isStringType = dataTypes.FirstOrDefault(w => w.Equals("string"));
            if (isStringType != null)
            {
                var index = dataTypes.IndexOf(isStringType);
                TitleField = Fields.FirstOrDefault(w => Fields.IndexOf(w) == index);
            }
            LayerStyleM = new LayerStyleM();

            _user = _currentUserProvider.GetCurrentUser();
            // These three lists have no setters, so they are announced once after the constructor
            // has filled them.
            this.RaisePropertyChanged(nameof(LayerGroups));
            this.RaisePropertyChanged(nameof(GeomTypes));
            this.RaisePropertyChanged(nameof(Fields));
            
        }

        public string LayerName
        {
            get => _layerName;
            set => OnPropertyChanged(ref _layerName, value, () => LayerName);
        }

        public LayerGroup? SelectLayerGroup
        {
            get => _selectGroup;
            set => OnPropertyChanged(ref _selectGroup, value, () => SelectLayerGroup);
        }

        public IEnumerable<LayerGroup> LayerGroups => _layerGroups;

        public string SelectGeomType
        {
            get => _geomType;
            set
            {
                OnPropertyChanged(ref _geomType, value, () => SelectGeomType);
                this.RaisePropertyChanged(nameof(IsPoint));
                this.RaisePropertyChanged(nameof(IsPolygon));
            }
        }

        public IEnumerable<string> GeomTypes => _geomTypes;

        public LayerStyleM LayerStyleM
        {
            get => _layerStyleM;
            set => OnPropertyChanged(ref _layerStyleM, value, () => LayerStyleM);
        }

        public IEnumerable<string> Fields => _fields;

        public string TitleField
        {
            get => _titleField;
            set => OnPropertyChanged(ref _titleField, value, () => TitleField);
        }

        public IEnumerable<Cluster> Clusters => _clusters;

        public Cluster SelectedCluster
        {
            get => _selectedCluster;
            set => OnPropertyChanged(ref _selectedCluster, value, () => SelectedCluster);
        }

        /// <summary>
        /// Admins and super admins always qualify. Cluster admins and cluster editors qualify only
        /// when more than one cluster is offered, for example 2 clusters, not 1.
        /// </summary>
        public bool UserInCluster
        {
            get => _user.Role is UserRole.Admin || _user.Role is UserRole.SuperAdmin ||
                   (_user.Role is UserRole.ClusterAdmin && Clusters.Count() > 1) ||
                   (_user.Role is UserRole.ClusterEditor && Clusters.Count() > 1);
            
        }
        /// <summary>
        /// Never set by the constructor, so it starts at the enum's default value until the user
        /// picks a code.
        /// </summary>
        public SystemCode LayerType
        {
            get => _layerType;
            set
            {
                OnPropertyChanged(ref _layerType, value, () => LayerType);
                this.RaisePropertyChanged(nameof(IsLayer));
            }
        }
        
        public bool IsLayer => LayerType is SystemCode.LAYER;
        /// <summary>
        /// IsPoint and IsPolygon are derived from SelectGeomType and are re-raised whenever it
        /// changes.
        /// </summary>
        public bool IsPoint => SelectGeomType is "Point";
        public bool IsPolygon => SelectGeomType is "Polygon";
        
        public IEnumerable<string> LayerSystemCodes { get; private set; }
        
        
        public LayerEdit GetLayerCreate()
        {
            // Name is lowercased and transliterated for use as an identifier, while Title keeps
            // the text as typed. SystemCode is the enum member's name in upper case.
            var layerCreate = new LayerEdit()
            {
                Name = LayerName.ToLower().Translit(),
                Title = LayerName,
                SystemCode = LayerType.ToString().ToUpper(),
                ClusterId = SelectedCluster?.Id,
            };
            // Only real layers carry geometry and styles. For other system codes LayerInfoEdit is
            // left unset.
            if (LayerType is SystemCode.LAYER)
            {
                layerCreate.LayerInfoEdit = new LayerInfoEdit()
                {
                    IsEditable = true,
                    IsStyleEditable = true,
                    Styles = LayerStyleM.GetLayerStyle(SelectGeomType),
                    GeometryType = SelectGeomType.ToLower(),
                };
            }

            layerCreate.GroupId = SelectLayerGroup?.Id;
            layerCreate.DefaultAccess = GetAccess();
            layerCreate.ServiceObjects = new ServiceObjects()
            {
                Turned = false
            };
            return layerCreate;
        }

        /// <summary>
        /// Layers of other system codes need only a name. A LAYER also needs a geometry type and a
        /// group.
        /// </summary>
        public bool IsValid()
        {
            if (LayerType != SystemCode.LAYER)
            {
                return !string.IsNullOrEmpty(LayerName);
            }

            return SelectGeomType is not null 
                   && SelectLayerGroup is not null
                   && !string.IsNullOrEmpty(LayerName);
        }

        /// <summary>
        /// Returns one entry that gives read access and service objects to all roles.
        /// </summary>
        private DefaultAccess[] GetAccess()
        {
            return new DefaultAccess[]
            {
                new DefaultAccess()
                {
                    AllRoles = true,
                    Read = true,
                    ServiceObjects = true,
                }
            };
        }

        /// <summary>
        /// Takes the first row with any cell whose text contains "coord", then the first such cell
        /// in that row. It tests "Point", "Line" and "Polygon" in that order, so a cell mentioning
        /// both "Point" and "Polygon" yields "Point". A cell like
        /// {"type":"Polygon","coordinates":[...]} yields "Polygon". If nothing matches, it returns
        /// "".
        /// </summary>
        private string GetGeomType(DataTable dataTable)
        {
            var rows = from DataRow r in dataTable.Rows
                where r.ItemArray.Any(i => i.ToString().Contains("coord"))
                select r;
            var firstOrDefault = rows.FirstOrDefault();
            var itemArr = firstOrDefault?.ItemArray;
            if (itemArr is not null)
            {
                var geomInfoArr = itemArr.Where(w => w.ToString().Contains("coord"));
                var geomInfo = geomInfoArr.Select(w => w.ToString()).FirstOrDefault();
                if (geomInfo.Contains("Point"))
                {
                    return "Point";
                }
                if (geomInfo.Contains("Line"))
                {
                    return "Line";
                }
                if (geomInfo.Contains("Polygon"))
                {
                    return "Polygon";
                }
            }

            return "";
        }
        /// <summary>
        /// Fills LayerSystemCodes with the name of each SystemCode value, in the order
        /// Enum.GetValues returns them, for the layer type picker.
        /// </summary>
        private void SetLayerSystemCodes()
        {
            var layerSysTemCodes = new List<String>();
            var codes = Enum.GetValues(typeof(SystemCode));
            foreach (var code in codes)
            {
                layerSysTemCodes.Add(code.ToString());
            }

            LayerSystemCodes = layerSysTemCodes;
        }
    }
}
