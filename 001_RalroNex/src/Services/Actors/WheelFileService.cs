#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using RalroNex.Interfaces;
using RalroNex.Messages;
using RalroNex.Models;
using RalroNex.Services.Messages;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace RalroNex.Services.Actors
{
    /// <summary>
    /// Handles writing and reading wheels in the
    /// customwheels.cwf file. We use two different structures, which
    /// allows us to seperate the writing and reading from a structure,
    /// that is best for writing, and a structure, that is best for reading.
    /// In general these two structures are stored in two separate lists, one
    /// for writing, and one for reading. They are syncronized whenever the wheels get
    /// modified.
    /// This file has been developed for AndroidApp only!
    /// </summary>
    class WheelFileService
    {
        /// <summary>
        /// Returns the live list rather than a copy, so changes made by callers skip serializeFile.
        /// </summary>
        public List<Wheel> CustomWheels { get { return _customWheels; } }
        public List<Wheel> StaticWheels { get { return _staticWheels; } }

        private readonly IProjectService _projectService;
        private readonly IActorSystemService _actorSystem;

        private readonly List<Wheel> _staticWheels;
        private readonly List<Wheel> _customWheels;
        
        public WheelFileService()
        {
            _projectService = DependencyService.Get<IProjectService>();
            _actorSystem = DependencyService.Get<IActorSystemService>();
            // Built-in wheels are fixed in code. A custom wheel saved under one of these names
            // overrides it in GetWheels.
            _staticWheels = new List<Wheel>() {
                                    new Wheel("Core", 250, 725.65, 255),
                                    new Wheel("ProCart Standard", 250, 255.5, 255),
                                    new Wheel("ProCart Rough", 250, 249.9, 255),
                                    new Wheel("RTC", 250, 346.8, 255),
                                    new Wheel("RTC Mini", 250, 346.8, 255),
                                    new Wheel("Wheel (16cm)", 250, 508, 1),
                                    new Wheel("Wheel (17cm)", 250, 471, 1),
                                    new Wheel("Wheel (30cm)", 250, 263, 1),
                                    new Wheel("Hip chain", 250, 2491, 255)
                                    };
         
            // Runs after the static list is built. A missing or unreadable file gives an empty
            // custom list.
            _customWheels = readCustomWheels();
        }

        private string getWheelFilePath()
        {
            // Returns an empty path if folder creation fails, so the later read or write then
            // throws.
            string filepath = "";
            try
            {
                Directory.CreateDirectory(Path.Combine(_projectService.GetPublicExternalFolder(), "OBNEVANController"));
                Directory.CreateDirectory(Path.Combine(_projectService.GetPublicExternalFolder(), "OBNEVANController","settings"));
                filepath =  Path.Combine(_projectService.GetPublicExternalFolder(), "OBNEVANController", "settings", "customwheels.cwf");
            }
            catch(Exception e)
            {
                _actorSystem.Log(SEVERITY.Error, "Unable to open or create customwheels.txt"+e.Message);

            }

            return filepath;
        }
      
        /// <summary>
        /// Write the customwheels.cwf file
        /// </summary>
        private void serializeFile()
        {
            string filepath = getWheelFilePath();
          
            // A json file has a structure - we just added a wrapper!
            // Damn... it took quite a while to figure out the required wrapper..
            WheelArray writeWheels = new WheelArray();
            writeWheels.wheels = _customWheels.ToArray();
            // The file is written with System.Text.Json but read back with Newtonsoft, so the
            // property names of both must stay compatible.
            string json = System.Text.Json.JsonSerializer.Serialize(writeWheels);
            File.WriteAllText(filepath,json);           
        }

        /// <summary>
        /// Add a new wheel to the customwheel.
        /// If it is a static wheel it gets set not to
        /// be custom, because we just want to see
        /// it as a modified static wheel
        /// </summary>
        /// <param name="wheel">Wheel to add</param>
        public void AddWheel(Wheel wheel)
        {
            // Contains uses Wheel.Equals. The code elsewhere relies on this matching by name,
            // which DoesWheelExist builds on.
            if (_staticWheels.Contains(wheel))
            {
                wheel.Custom = false;
            }

            // Duplicates are not checked, so adding the same name twice stores two entries.
            _customWheels.Add(wheel);
            serializeFile();
        }

        /// <summary>
        /// Remove a wheel from the custom wheel file
        /// </summary>
        /// <param name="wheel">Wheel to remove</param>
        public void RemoveWheel(Wheel wheel)
        {
            // Removes only the first matching entry, then rewrites the whole file.
            _customWheels.Remove(wheel);
            serializeFile();
        }
 
        /// <summary>
        /// Find the changed static wheels. These are the
        /// wheels that exist in customwheels.cwf, but the attributes
        /// for the vaue does not match
        /// </summary>
        /// <returns>List of changes static wheels</returns>
        public List<Wheel> changedStaticWheels()
        {
            List<Wheel> changedStaticWheels = new List<Wheel>();
            foreach(Wheel w in _staticWheels)
            {
                // A static wheel counts as changed when any custom entry matches it, whether or
                // not its values differ.
                if (_customWheels.Contains(w))
                {
                    changedStaticWheels.Add(w);  
                }
            }
            return changedStaticWheels;
        }
        /// <summary>
        /// Extract a list of custom wheels, that does not have any
        /// relation to a static wheel!
        /// </summary>
        public List<Wheel> GetCustomNonStaticWheels()
        {
            List<Wheel> customNonStaticWheels = new List<Wheel>();
            foreach(Wheel w in _customWheels)
            {
                if (w.Custom)
                {
                    customNonStaticWheels.Add(w);
                }
            }
            return customNonStaticWheels;

        }

        /// <summary>
        /// This method reads the customwheels.cwf file, and parses the
        /// content into a datastructure, that makes it possible to show all wheels,
        /// including the wheel name in the combobox
        /// </summary>
        public List<Wheel> readCustomWheels()
        {
            List<Wheel> customWheels = new List<Wheel>();

            // read the wheel file, and add the custom wheels
         
            try
            {
                string json = File.ReadAllText(getWheelFilePath());
                // A null result or a null wheels array throws inside the try and yields an empty
                // list.
                WheelArray wheels = JsonConvert.DeserializeObject<WheelArray>(json);
            
                foreach (Wheel wheel in wheels.wheels)
                {
                    customWheels.Add(wheel);
                }
            }
            catch (Exception)
            {

            }
            return customWheels;
            
        }
        
        /// <summary>
        /// Get all wheels
        /// </summary>
        public List<Wheel> GetWheels()
        {
            List<Wheel> wheels = new List<Wheel>();


            // add the static wheels - but only add custom wheels
            // with the same name as the static wheel (For backwards compatibility). 
            foreach (Wheel w in _staticWheels)
            {
                if (_customWheels.Contains(w))
                {
                    // Takes the first custom entry with the same name. A Find by Name stays
                    // consistent with Contains only if equality is by name.
                    Wheel modWheel = _customWheels.Find(w3 => w3.Name == w.Name);
                    wheels.Add(modWheel);
                }
                else
                {
                    wheels.Add(w);
                }
            }


            // add the custom wheels, not already added from customwheels.cwf
            foreach(Wheel w in _customWheels)
            {
                // This step skips custom wheels that already replaced a static one, so each name
                // appears once.
                if (!wheels.Contains(w))
                {
                    wheels.Add(w);
                }
            }

            
            return wheels;
        }

        /// <summary>
        /// Tell whether a wheel exist - used from SettingPage
        /// </summary>
        public bool DoesWheelExist(string wheelName)
        {
            // A probe wheel with zero values, which works only because equality ignores the
            // numeric fields.
            Wheel tempWheel = new Wheel(wheelName, 0, 0, 0);
            bool retVal = false;
            if (_customWheels.Contains(tempWheel))
            {
                retVal = true;
            }

            if (_staticWheels.Contains(tempWheel))
            {
                retVal = true;
            }
            return retVal;
        }          
    }
}
