/*
 * Issue for a scanned device that does not belong to the scanned topology. It keeps the full and
 * the filtered catalogue match lists plus the scan semantic IDs. Title fills the translated base
 * title with a path built from the catalogue node names in FullCatalogueMatchList, and switches to
 * a separate no-catalogue-match text when that list is empty.
 */
using System;
using System.Collections.Generic;
using PWID.Classes;
using PWBaseAddin.BaseClasses;

namespace PWBaseAddin.TopologyScan.Classes.Issues
{
  /// <summary>Device scanned from project does not belong to scanned topology</summary>
  public class clsIssueOtherDeviceFound: clsIssueBase
  {
    #region Constructor

    /// <summary>constructor</summary>
    public clsIssueOtherDeviceFound(clsTopologyNode node, List<clsCatalogueMatch> fullmatchlist, List<clsCatalogueMatch> matchlist, clsSemanticIdList idlist) :
        base(enumIssueType.OtherDeviceFound, node.Addin, node)
    {
      // The lists are stored as given; Title reads FullCatalogueMatchList.Count, so this list must
      // not be null.
      FullCatalogueMatchList = fullmatchlist;
      CatalogueMatchList = matchlist;
      SemanticIdList = idlist;
    }

    #endregion

    #region Properties

    /// <summary>Return the devicenode to replace</summary>
    public List<clsCatalogueMatch> CatalogueMatchList
    {
      get;
      private set;
    }

    /// <summary>Return device list catalogue matches</summary>
    public List<clsCatalogueMatch> FullCatalogueMatchList
    {
      get;
      private set;
    }

    /// <summary>Return scan IDs</summary>
    public clsSemanticIdList SemanticIdList
    {
      get;
      private set;
    }
    #endregion

    #region Properties protected

    /// <summary>Overrides text shown in issue tree</summary>
    public override String Title
    {
      get
      {
        String titlestr = base.Title;

        // exchange link tag with catalogue project path
        if (FullCatalogueMatchList.Count > 0)
        {
          String path = "";
          // Names are joined in list order with " / ", e.g. catalogue nodes A, B and C give "A / B
          // / C".
          foreach (clsCatalogueMatch cm in FullCatalogueMatchList)
          {
            if (path != "")
            {
              path += " / ";
            }

            path += cm.CatalogueNode.Name;
          }

          // The base title and the joined path are handed to Language.FillString to build the
          // shown text.
          titlestr = PWUtil.Language.Classes.Language.FillString(titlestr, path);
        }
        else
        {
          // With no matches the base title is discarded and replaced with the no-catalogue-match
          // string.
          titlestr = GetString(PWBaseAddin.TopologyScan.Interfaces.enumLanguageId.IssueTypeOtherDeviceFoundNoCatalogueMatch);
        }

        return (titlestr);
      }
    }
    #endregion
  }
}
