/*
 * Shows scores in a ListView. ScoreListController gives the base list a ScoreSelectionController
 * for each row container, and each row writes its score's title into the row's Label named name.
 * The selection callback is passed straight through to the base list.
 */
using System;
using IZ.Core.Contexts;
using Lib.Behaviours;
using Veldetro.Core.Songs.Scores;
using UnityEngine.UIElements;

namespace Pages.Account.UserSettings.Lists
{
    public class ScoreListController : ListController<Score, ScoreSelectionController>
    {
        public ScoreListController(IZContext context, ListView list, Action<Score> callback)
            : base(context, list, callback)
        {
        }

        protected override ScoreSelectionController CreateController(VisualElement container)
        {
            return new ScoreSelectionController(Context, container);
        }
    }


    public class ScoreSelectionController : ListItemController<Score>
    {
        private readonly Label _nameLabel;

        public ScoreSelectionController(IZContext context,VisualElement visualElement) : base(context, visualElement)
        {
            _nameLabel = visualElement.Q<Label>("name");
        }

        public override void RenderData()
        {
            // Rows with no data are left unchanged.
            if (ItemData == null) return;
            _nameLabel.text = Item.Title;
        }
    }

}
