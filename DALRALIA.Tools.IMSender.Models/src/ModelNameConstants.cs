/*
 * Holds the name string that MainFormModel assigns to its ModelName.
 */
using System;

namespace DALRALIA.Tools.IMSender.Models
{
    public class ModelNameConstants
    {
        public const String MAIN_FORM_MODEL = "mainFormModel";
    }
}
