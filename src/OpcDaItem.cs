/*
 * Stores a display name, item path, item name, server URL, data type and access rights for one
 * item. Each value sits behind a get/set property that assigns without any checks.
 */
using System;
using Fenvovo.ClientAce.OpcCmn;

namespace Fenvovo.ClientAce.BrowseControls
{
    public class OpcDaItem
    {
        /// <summary>
        /// The three string fields start as String.Empty, so a new instance returns empty names
        /// rather than null until a setter stores something else.
        /// </summary>
        private string m_Name = String.Empty;
        private string m_ItemPath = String.Empty;
        private string m_ItemName = String.Empty;
        private OpcUrl m_ServerUrl;
        /// <summary>
        /// DataType returns null until it is set, because Type is a reference type and this field
        /// has no initializer.
        /// </summary>
        private Type m_DataType;
        /// <summary>
        /// AccessRights holds its type's default value until the setter assigns one.
        /// </summary>
        private AccessRights m_AccessRights;

        #region Properties ********************************************************

        public string Name
        {
            get
            {
                return m_Name;
            }
            set
            {
                m_Name = value;
            }
        }

        public OpcUrl ServerUrl
        {
            get
            {
                return m_ServerUrl;
            }
            set
            {
                m_ServerUrl = value;
            }
        }

        public string ItemPath
        {
            get
            {
                return m_ItemPath;
            }
            set
            {
                m_ItemPath = value;
            }
        }

        public string ItemName
        {
            get
            {
                return m_ItemName;
            }
            set
            {
                m_ItemName = value;
            }
        }

        public Type DataType
        {
            get
            {
                return m_DataType;
            }
            set
            {
                m_DataType = value;
            }
        }

        public AccessRights AccessRights
        {
            get
            {
                return m_AccessRights;
            }
            set
            {
                m_AccessRights = value;
            }
        }

        #endregion
        /// <summary>
        /// The constructor leaves every field at its initializer or default value, so callers fill
        /// in the item through the setters.
        /// </summary>
        public OpcDaItem()
        {
        }
    }
}
